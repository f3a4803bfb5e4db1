/*
 * Carries one contact's presence change: the Jid, the new Presence and the status message. All
 * three are set once in the constructor and are read-only afterwards.
 */
using System;
using renvevio.JabberLib.ProtocolElements;

namespace renvevio.JabberLib.Managers
{
    /// <summary>
    /// Provides data for a contact's change of presence.
    /// </summary>
    public class ContactStatusChangeEventArgs : EventArgs
    {
        /// <summary>
        /// No argument is checked, so a null Jid or message passes through unchanged.
        /// </summary>
        public ContactStatusChangeEventArgs(Jid contact, Presence currentStatus, string statusMessage)
        {
            this.contact = contact;
            this.currentStatus = currentStatus;
            this.statusMessage = statusMessage;
        }

        public Jid Contact { get { return this.contact; } }
        public Presence CurrentStatus { get { return this.currentStatus; } }
        public string StatusMessage { get { return this.statusMessage; } }

        private readonly Jid contact;
        private readonly Presence currentStatus;
        private readonly string statusMessage;
    }
}
