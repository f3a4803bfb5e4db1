/*
 * Declares the connection-failure handler signature and the reasons a failure carries; the plugin
 * maps each reason to a host error.
 */
using System;

namespace renvevio.JabberLib.Delegates
{
    public delegate void ConnectionFailedHandler(Object sender,
        ConnectionFailedEventArgs e);

    public enum ConnectionFailureReason
    {
        Unknown,
        SocketFailure,
        TLSFailure,
        SASLFailure,
        BindingFailure,
        SessionEstablishmentFailure
    }
}
