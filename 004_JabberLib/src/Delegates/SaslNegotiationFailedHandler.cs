/*
 * Signature for handlers told that SASL negotiation failed.
 */
using System;

namespace renvevio.JabberLib.Delegates
{
    public delegate void SaslNegotiationFailedHandler(Object sender,
        SaslNegotiationFailedEventArgs e);
}
