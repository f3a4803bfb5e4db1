/*
 * Signature for handlers told that a subscription was requested.
 */
namespace renvevio.JabberLib.Managers
{
    public delegate void SubscriptionRequestEventHandler(object sender,
        SubscriptionRequestEventArgs e);
}
