/*
 * Signature for handlers told that a contact's status changed.
 */
namespace renvevio.JabberLib.Managers
{
    public delegate void ContactStatusChangeEventHandler(object sender,
        ContactStatusChangeEventArgs e);
}
