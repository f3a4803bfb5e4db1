/*
 * Carries the ConnectionFailureReason reported when a connection attempt fails, fixed at
 * construction.
 */
using System;

namespace renvevio.JabberLib.Delegates
{
	public class ConnectionFailedEventArgs : EventArgs
	{
		private readonly ConnectionFailureReason reason;

		public ConnectionFailedEventArgs(ConnectionFailureReason reason)
		{
			this.reason = reason;
		}

		public ConnectionFailureReason Reason
		{
			get
			{
				return reason;
			}
		}
	}
}
