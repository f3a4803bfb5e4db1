/*
 * Loads the roster and keeps it current. Initialize sends a roster request as soon as the
 * dispatcher is added, and the matching result fills the roster. The first such result also
 * installs the presence dispatcher and sends initial presence. Roster pushes from the user's own
 * account update or remove items and are acknowledged with an iq result.
 */
using System;
using System.Collections.Generic;
using renvevio.JabberLib.Enumerations;
using renvevio.JabberLib.Managers;
using renvevio.JabberLib.ProtocolElements;
using renvevio.JabberLib.ProtocolElements.IqElements;
using renvevio.JabberLib.Utility;

namespace renvevio.JabberLib.Dispatchers
{
	class RosterDispatcher : IDispatcher
	{
		public RosterDispatcher(Session session)
		{
            this.session = session;
		}

		#region IDispatcher Members
		public void Initialize()
		{
			// send a roster element!
            IqRosterElement element = IqRosterElement.Create(this.session.JID);
            this.session.ServerConnection.SendXmppElement(element);
		}

		public bool DispatchElement(Element element)
		{
            if (element.Name == "iq")
            {
                if (element.Children.Count > 0)
                {
                    string xmlns = "";
                    // Only the first child is checked, and its xmlns must be jabber:iq:roster.
                    if (element.Children[0].Attributes.TryGetValue("xmlns", out xmlns) && xmlns == "jabber:iq:roster")
                    {
                        return ProcessRosterElement(new IqElement(element), element.Children[0]);
                    }
                }
            }
            return false;
        }
        #endregion

        private bool ProcessRosterElement(IqElement iqElement, Element queryElement)
        {
            // OriginatingElement is set for replies to an iq this client sent. Only replies to a
            // get are handled; other originators fall through to return false.
            if (iqElement.OriginatingElement != null)
            {
                IqElement originatorElement = new IqElement(iqElement.OriginatingElement);
                switch (originatorElement.Type)
                {
                    case IqType.Get:
                        {
                            foreach (Element item in queryElement.Children)
                            {
                                if (item.Name == "item")
                                {
                                    ProcessRosterItem(item);
                                }
                            }
                            // The one-time steps run on the first roster reply only. The presence
                            // dispatcher is added before initial presence is sent so that replies
                            // to it are caught, and returning true right after keeps the dispatch
                            // loop off the changed list.
                            if (!receivedRoster)
                            {
                                receivedRoster = true;
                                this.session.Roster.OnRosterFinished();
                                this.session.ServerConnection.AddDispatcher(new PresenceDispatcher(this.session.ServerConnection));
                                this.session.ServerConnection.Parent.Presence.SendInitialPresence();
                            }
                            return true;
                        }
                }
            }
            else if (iqElement.Type == IqType.Set && IsFromOwnAccount(iqElement))
            {
                // a roster push (RFC 6121 2.1.6): an item added, changed or removed, e.g. by another client
                foreach (Element item in queryElement.Children)
                {
                    if (item.Name == "item")
                    {
                        string subscription;
                        if (item.Attributes.TryGetValue("subscription", out subscription) && subscription == "remove")
                            this.session.Roster.RemoveItem(new Jid(item.Attributes["jid"]));
                        else
                            ProcessRosterItem(item);
                    }
                }
                // The push is acknowledged with a result iq carrying the push's id.
                Dictionary<string, string> attrs = new Dictionary<string, string>(2);
                attrs["type"] = "result";
                attrs["id"] = iqElement.Attributes["id"];
                this.session.ServerConnection.SendXmppElement(Element.CreateElement("iq", attrs));
                this.session.Roster.OnRosterFinished();
                return true;
            }
            return false;
        }

        // a push comes from the server (no from) or from the user's own bare Jid, never from a contact
        private bool IsFromOwnAccount(IqElement iqElement)
        {
            string from;
            return !iqElement.Attributes.TryGetValue("from", out from) || new Jid(from).ToString(false) == this.session.JID.ToString(false);
        }

        private void ProcessRosterItem(Element item)
        {
            // A missing attribute leaves the out value null, and a null or unknown subscription
            // maps to None.
            string name = "";
            string subscription = "";
            item.Attributes.TryGetValue("name", out name);
            item.Attributes.TryGetValue("subscription", out subscription);

            RosterItem rosterItem = this.session.Roster.FindItem(new Jid(item.Attributes["jid"]));
            rosterItem.Name = name;
            rosterItem.Subscription = SubscriptionConverter.StringToSubscription(subscription);

            // Each child is taken as a group named by its Value, and item and group are linked
            // both ways; an item without children goes to NullGroup.
            if (item.Children.Count > 0)
            {
                foreach (Element group in item.Children)
                {
                    RosterGroup rosterGroup = this.session.Roster.FindGroup(group.Value);
                    rosterItem.AddGroup(rosterGroup);
                    rosterGroup.AddItem(rosterItem);
                }                    
            }
            else
            {
                this.session.Roster.NullGroup.AddItem(rosterItem);
            }
        }

        private readonly Session session;
        /// <summary>
        /// Keeps the startup steps from running again on later roster replies.
        /// </summary>
        private bool receivedRoster = false;
	}
}
