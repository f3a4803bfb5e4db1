/*
 * Carries the connection state before and after a change, both fixed at construction, so handlers
 * can react to the specific transition.
 */
using System;
using renvevio.JabberLib.Connection;

namespace renvevio.JabberLib.Delegates
{
	public class ConnectionUpdatedEventArgs : EventArgs
	{
		private readonly ConnectionState oldState;
		private readonly ConnectionState newState;

		public ConnectionUpdatedEventArgs(ConnectionState oldState, ConnectionState newState)
		{
			this.oldState = oldState;
			this.newState = newState;
		}

		public ConnectionState OldState
		{
			get
			{
				return oldState;
			}
		}

		public ConnectionState NewState
		{
			get
			{
				return newState;
			}
		}
	}
}
