/*
 * Declares the socket factory a Session calls with a host, a port and a callback, plus an internal
 * callback taking a socket and an error message.
 */
using System;
using System.Net.Sockets;

using renvevio.JabberLib.Utility;

namespace renvevio.JabberLib.Delegates
{
    internal delegate void ProxiedSocketFactoryResultHandler(
        Socket socket,
        string errormsg);

    public delegate void ProxiedSocketFactoryDelegate(string host, int port,
        Delegate callback);
}
