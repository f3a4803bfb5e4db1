/*
 * Signature for handlers told that a message arrived.
 */
namespace renvevio.JabberLib.Managers
{
    public delegate void MessageReceivedEventHandler(object sender,
        MessageReceivedEventArgs e);
}
