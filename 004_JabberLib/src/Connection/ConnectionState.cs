/*
 * Stages of a connection; the plugin reports each non-Disconnected stage as one sixth of login
 * progress.
 */
namespace renvevio.JabberLib.Connection
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Negotiating,
        Securing,
        Authenticating,
        Binding,
        Connected
    }
}
