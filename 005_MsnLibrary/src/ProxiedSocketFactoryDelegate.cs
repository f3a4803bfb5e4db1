/*
 * Public factory callback takes a host, a port and an untyped Delegate; the internal result type
 * receives a Socket and an error string.
 */
using System;
using System.Net.Sockets;

namespace renvevio.MsnLib
{
	public delegate void ProxiedSocketFactoryDelegate(string host, int port, Delegate callback);

	internal delegate void ProxiedSocketFactoryResultHandler(Socket socket, string errormsg);
}
