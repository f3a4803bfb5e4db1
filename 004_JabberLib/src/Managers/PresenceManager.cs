/*
 * Maps the library's Presence values to and from XMPP presence elements. Setting CurrentPresence
 * stores the value and sends a presence element, carrying either type "unavailable" or a show
 * child, over the session's server connection when one exists; SendInitialPresence does this with
 * Available. OnContactStatusChange maps an incoming element back to a Presence and raises
 * ContactStatusChange, and OnSubscriptionRequested raises SubscriptionRequested for a sender.
 */
using System;
using System.Collections.Generic;
using renvevio.JabberLib.ProtocolElements;

namespace renvevio.JabberLib.Managers
{
    /// <summary>
    /// Sends the user's presence and reports the presence of contacts.
    /// </summary>
    public class PresenceManager
    {
        public event ContactStatusChangeEventHandler ContactStatusChange;
        public event SubscriptionRequestEventHandler SubscriptionRequested;

        public PresenceManager(Session session)
        {
            this.session = session;
        }

        //=======================================================================
        /// <summary>
        /// The user's own presence; setting it sends it to the server.
        /// </summary>
        public Presence CurrentPresence
        {
            get { return this.currentPresence; }
            set
            {
                // The value is stored before sending, so the getter reports it even when no
                // connection exists and nothing goes out.
                this.currentPresence = value;
                Dictionary<string, string> attrs = new Dictionary<string, string>();
                string show = null;
                // Available, and any value not listed such as None, gives a bare presence element
                // with neither type nor show.
                switch (value)
                {
                    case Presence.Unavailable:
                        attrs["type"] = "unavailable";
                        break;
                    case Presence.Away:
                        show = "away";
                        break;
                    case Presence.DoNotDisturb:
                        show = "dnd";
                        break;
                    case Presence.ExtendedAway:
                        show = "xa";
                        break;
                }
                // For example Away becomes a presence element with a show child "away", and
                // Unavailable a presence element with type "unavailable".
                Element presence = Element.CreateElement("presence", attrs);
                if (show != null)
                {
                    presence.Children.Add(Element.CreateElement("show", null, show));
                }
                // Without a connection the presence is only stored; it is not sent later.
                if (this.session.ServerConnection != null)
                {
                    this.session.ServerConnection.SendXmppElement(presence);
                }
            }
        }

        //=======================================================================
        internal void SendInitialPresence()
        {
            CurrentPresence = Presence.Available;
        }

        //=======================================================================
        internal void OnContactStatusChange(PresenceElement element)
        {
            Presence presence = Presence.Available;
            // An unavailable type wins over any show value.
            if (element.Type == PresenceElementType.Unavailable)
            {
                presence = Presence.Unavailable;
            }
            else
            {
                // A missing or unknown show value, "chat" among them, leaves the contact
                // Available.
                switch (element.Show)
                {
                    case "away":
                        presence = Presence.Away;
                        break;
                    case "dnd":
                        presence = Presence.DoNotDisturb;
                        break;
                    case "xa":
                        presence = Presence.ExtendedAway;
                        break;
                }
            }
            // With no subscriber the change is dropped.
            if (this.ContactStatusChange != null)
            {
                this.ContactStatusChange(this, new ContactStatusChangeEventArgs(
                    new Jid(element.From), presence, element.Status));
            }
        }

        //=======================================================================
        internal void OnSubscriptionRequested(Jid from)
        {
            if (this.SubscriptionRequested != null)
            {
                this.SubscriptionRequested(this, new SubscriptionRequestEventArgs(from));
            }
        }

        private readonly Session session;
        /// <summary>
        /// Stays None until the first set, so CurrentPresence reads None before SendInitialPresence
        /// runs.
        /// </summary>
        private Presence currentPresence = Presence.None;
    }
}
