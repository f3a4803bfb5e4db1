/*
 * Carries the SaslFailureReason that SASLNegotiator reports through NegotiationFailed, fixed at
 * construction.
 */
using System;

namespace renvevio.JabberLib.Delegates
{
	public class SaslNegotiationFailedEventArgs : EventArgs
	{
		private readonly SaslFailureReason reason;

		public SaslNegotiationFailedEventArgs(SaslFailureReason reason)
		{
			this.reason = reason;
		}

		public SaslFailureReason Reason
		{
			get
			{
				return reason;
			}
		}
	}
}
