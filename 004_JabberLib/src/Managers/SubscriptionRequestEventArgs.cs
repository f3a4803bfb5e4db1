using System;

namespace renvevio.JabberLib.Managers
{
    /// <summary>
    /// Provides data for a subscription request from another Jid.
    /// </summary>
    public class SubscriptionRequestEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the requesting Jid as given, without checks; it is readonly afterwards.
        /// </summary>
        public SubscriptionRequestEventArgs(Jid from)
        {
            this.from = from;
        }

        public Jid From { get { return this.from; } }

        private readonly Jid from;
    }
}
