/*
 * Signature for handlers that receive connection state updates.
 */
using System;

namespace renvevio.JabberLib.Delegates
{
    public delegate void ConnectionUpdatedHandler(Object sender,
        ConnectionUpdatedEventArgs e);
}
