/*
 * Bridges a JabberLib Session to the host's protocol plugin interface. Connect stores the account
 * data, loads settings and starts a session with all handlers attached. Session events for login,
 * roster, presence and messages become host events. Host events for sending messages and signing
 * out, registered in the constructor, drive sending and Disconnect. Every contact this plugin
 * registers with the host list is kept in allContacts, which the roster, presence and message
 * handlers share. Disconnect clears it and detaches the session handlers before a new session can
 * start.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using renvevio.JabberLib.Connection;
using renvevio.JabberLib.Managers;
using renvevio.JabberLib.ProtocolElements;

namespace renvevio.shaim.JabberLib
{
    public class JabberLibPlugin : IProtocolPlugin
    {
        /// <summary>
        /// The host core: source of settings and the proxy socket factory, owner of the contact
        /// list, and target of every raised event.
        /// </summary>
        readonly ICore shaimCore;

        /// <summary>
        /// Null until the first Connect; each StartSession replaces it with a new Session.
        /// </summary>
        private renvevio.JabberLib.Session session;
        /// <summary>
        /// Server, domain, resource and port keep these defaults until LoadConfig overwrites them
        /// from the stored settings.
        /// </summary>
        private string server = "";
        private string domain = "";
        private string resource = JabberLibOptions.DEFAULT_RESOURCE;
        private int port = JabberLibOptions.DEFAULT_PORT;

        /// <summary>
        /// The password is kept in its stored form so ReconnectExistingSession can decode it again
        /// through ReadCleartextPassword.
        /// </summary>
        private string accountPassword;
        private ShaimProtocolInfo protocolInfo;

        /// <summary>
        /// Contacts registered with the host list by this plugin, each with a RosterItem in
        /// RawContact. GetContacts searches it by Name and Roster_RosterFinished by RawContact.
        /// </summary>
        private readonly List<ShaimContact> allContacts = new List<ShaimContact>();

        /// <summary>
        /// The host handlers are attached here rather than per session, so they outlive reconnects;
        /// shaimCore_MessageSent ignores events while no session is connected.
        /// </summary>
        public JabberLibPlugin(ICore core)
        {
            shaimCore = core;
            shaimCore.RegisterHandler(this,
                new ShaimMessageSentEvent.Handler(shaimCore_MessageSent));
            shaimCore.RegisterHandler(this,
                new ShaimSignOutEvent.Handler(shaimCore_SignOut));
        }

        #region IProtocolPlugin Members
        /// <summary>
        /// Logging is not supported here: the getter always returns false and the setter discards
        /// the value.
        /// </summary>
        public bool EnableLogging
        {
            get { return false; }
            set { }
        }

        /// <summary>
        /// protocolInfo must be set before LoadConfig, which passes it to LoadProtocolSettings;
        /// only the decoded password reaches the session.
        /// </summary>
        public void Connect(ShaimProtocolInfo info, string accountpassword)
        {
            this.accountPassword = accountpassword;
            this.protocolInfo = info;
            this.LoadConfig();
            this.StartSession(
                protocolInfo.ReadCleartextPassword(accountpassword));
        }

        /// <summary>
        /// Every handler is attached before session.Connect starts the connection, so no early
        /// progress or failure event is missed. The socket factory is replaced so the connection
        /// goes through the host's global proxy.
        /// </summary>
        private void StartSession(string password)
        {
            this.session = new renvevio.JabberLib.Session(server, domain, port);
            this.session.ProxiedSocketFactory = shaimCore.ConnectThroughGlobalProxy;
            this.session.LoginProgress +=
                new renvevio.JabberLib.Delegates.ConnectionUpdatedHandler(
                session_LoginProgress);
            this.session.LoginComplete +=
                new EventHandler(session_LoginComplete);
            this.session.LoginFailed +=
                new renvevio.JabberLib.Delegates.ConnectionFailedHandler(
                session_LoginFailed);
            this.session.Roster.RosterFinished +=
                new RosterFinishedEventHandler(Roster_RosterFinished);
            this.session.Presence.ContactStatusChange +=
                new ContactStatusChangeEventHandler(
                Presence_ContactStatusChange);
            this.session.Presence.SubscriptionRequested +=
                new SubscriptionRequestEventHandler(
                Presence_SubscriptionRequested);
            this.session.Messages.MessageReceived +=
                new MessageReceivedEventHandler(
                Messages_MessageReceived);

            // Username comes from protocolInfo and resource from the loaded settings, for example
            // "Home" when none was stored.
            this.session.Connect(this.Username, password, resource);
        }

        /// <summary>
        /// Disconnect runs first so the old session's handlers are detached and its contacts leave
        /// the list before a new session is built from the same settings.
        /// </summary>
        public void ReconnectExistingSession()
        {
            this.Disconnect();
            this.StartSession(
                protocolInfo.ReadCleartextPassword(accountPassword));
        }

        /// <summary>
        /// A null target means sign out everywhere; otherwise only a sign-out aimed at this plugin
        /// disconnects it.
        /// </summary>
        void shaimCore_SignOut(ShaimSignOutEvent evnt)
        {
            if (evnt.Target == null || evnt.Target == this)
                this.Disconnect();
        }
        /// <summary>
        /// Removes this plugin's contacts from the host list when connected, or when contacts
        /// remain after a lost connection, then detaches every session handler attached in
        /// StartSession.
        /// </summary>
        public void Disconnect()
        {
            if (this.IsConnected)
            {
                shaimCore.ContactList.Unmerge(this);
                this.session.Disconnect();
            }
            else if (allContacts.Count > 0)
            {
                // the connection was lost: its contacts leave the list all the same
                shaimCore.ContactList.Unmerge(this);
            }
            // the contacts go with the session: the next one registers its roster anew
            allContacts.Clear();

            // Removing a freshly created delegate works because delegates compare equal by target
            // and method. The session object is kept, so IsConnected keeps reading its state.
            if (this.session != null)
            {
                this.session.LoginComplete -=
                    new EventHandler(session_LoginComplete);
                this.session.LoginFailed -=
                    new renvevio.JabberLib.Delegates.ConnectionFailedHandler(
                    session_LoginFailed);
                this.session.LoginProgress -=
                    new renvevio.JabberLib.Delegates.ConnectionUpdatedHandler(
                    session_LoginProgress);

                this.session.Roster.RosterFinished -=
                    new RosterFinishedEventHandler(Roster_RosterFinished);
                this.session.Presence.ContactStatusChange -=
                    new ContactStatusChangeEventHandler(
                    Presence_ContactStatusChange);
                this.session.Presence.SubscriptionRequested -=
                    new SubscriptionRequestEventHandler(
                    Presence_SubscriptionRequested);
                this.session.Messages.MessageReceived -=
                    new MessageReceivedEventHandler(
                    Messages_MessageReceived);
            }
        }

        /// <summary>
        /// Returns an empty string before Connect, so CompareTo and GetHashCode still work on a
        /// plugin that never connected.
        /// </summary>
        public string Username
        {
            get
            {
                if (protocolInfo != null)
                    return protocolInfo.Username;
                return "";
            }
        }

        /// <summary>
        /// False with no session; otherwise true only when the session's connection has reached the
        /// Connected state.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (this.session == null)
                    return false;
                return this.session.IsConnected;
            }
        }

        public string UsernameFormatter(string input)
        {
            return input;
        }
        #endregion

        #region IPlugin Members

        /// <summary>
        /// Looked up from the host on every read; CompareTo and GetHashCode both depend on its
        /// Name.
        /// </summary>
        public ShaimPluginInfo PluginInfo
        {
            get { return shaimCore.FindPluginInfoByCaller(); }
        }

        public void Dispose()
        {
        }

        #endregion

        #region Session delegate functions
        /// <summary>
        /// SASL failures become InvalidPassword; socket, TLS and session-establishment failures
        /// become ConnectionError; binding and unknown failures become Unknown. Each of the six
        /// reasons has a case.
        /// </summary>
        private void session_LoginFailed(object sender,
            renvevio.JabberLib.Delegates.ConnectionFailedEventArgs e)
        {
            ShaimConnectionFailedEvent evnt = new ShaimConnectionFailedEvent();
            evnt.Plugin = this;
            switch (e.Reason)
            {
                case renvevio.JabberLib.Delegates.ConnectionFailureReason.BindingFailure:
                    evnt.Error = ShaimProtocolError.Unknown;
                    break;
                case renvevio.JabberLib.Delegates.ConnectionFailureReason.SASLFailure:
                    evnt.Error = ShaimProtocolError.InvalidPassword;
                    break;
                case renvevio.JabberLib.Delegates.ConnectionFailureReason.SessionEstablishmentFailure:
                    evnt.Error = ShaimProtocolError.ConnectionError;
                    break;
                case renvevio.JabberLib.Delegates.ConnectionFailureReason.SocketFailure:
                    evnt.Error = ShaimProtocolError.ConnectionError;
                    break;
                case renvevio.JabberLib.Delegates.ConnectionFailureReason.TLSFailure:
                    evnt.Error = ShaimProtocolError.ConnectionError;
                    break;
                case renvevio.JabberLib.Delegates.ConnectionFailureReason.Unknown:
                    evnt.Error = ShaimProtocolError.Unknown;
                    break;
            }
            shaimCore.RaiseShaimEvent(evnt);
        }

        void session_LoginComplete(object sender, EventArgs e)
        {
            ShaimConnectionCompleteEvent evnt = new ShaimConnectionCompleteEvent();
            evnt.Plugin = this;
            shaimCore.RaiseShaimEvent(evnt);
        }

        /// <summary>
        /// Progress is the stage's position over six: Securing gives 3/6 = 0.5 and Connected gives
        /// 1.0. Disconnected has no case, so PercentDone keeps its default. Message carries the
        /// enum name, such as "Binding".
        /// </summary>
        void session_LoginProgress(object sender,
            renvevio.JabberLib.Delegates.ConnectionUpdatedEventArgs e)
        {
            ShaimConnectionStatusUpdateEvent evnt = new ShaimConnectionStatusUpdateEvent();
            evnt.Plugin = this;
            evnt.Message = e.NewState.ToString();
            switch (e.NewState)
            {
                case renvevio.JabberLib.Connection.ConnectionState.Connecting:
                    evnt.PercentDone = 1.0 / 6.0;
                    break;
                case renvevio.JabberLib.Connection.ConnectionState.Negotiating:
                    evnt.PercentDone = 2.0 / 6.0;
                    break;
                case renvevio.JabberLib.Connection.ConnectionState.Securing:
                    evnt.PercentDone = 3.0 / 6.0;
                    break;
                case renvevio.JabberLib.Connection.ConnectionState.Authenticating:
                    evnt.PercentDone = 4.0 / 6.0;
                    break;
                case renvevio.JabberLib.Connection.ConnectionState.Binding:
                    evnt.PercentDone = 5.0 / 6.0;
                    break;
                case renvevio.JabberLib.Connection.ConnectionState.Connected:
                    evnt.PercentDone = 6.0 / 6.0;
                    break;
            }
            shaimCore.RaiseShaimEvent(evnt);
        }

        /// <summary>
        /// Only UngroupedItems are read. An item already in allContacts only gets its alias
        /// refreshed. A new item is registered under "Buddies" at position i, with the current
        /// group count as group index. The merged list is announced after every pass, even when
        /// only aliases changed.
        /// </summary>
        void Roster_RosterFinished(object sender, EventArgs e)
        {
            ReadOnlyCollection<renvevio.JabberLib.RosterItem> list =
                session.Roster.UngroupedItems;
            for (int i = 0; i < list.Count; i++)
            {
                renvevio.JabberLib.RosterItem item = list[i];
                // after a roster push the items registered before are there already
                ShaimContact known = allContacts.Find(c => c.RawContact == item);
                if (known != null)
                {
                    known.Alias = item.Name;
                    continue;
                }
                ShaimContact contact = shaimCore.ContactList.RegisterContact(this,
                    item.JID.ToString(false), i,
                    "Buddies",
                    shaimCore.ContactList.Groups.Count);
                contact.Alias = item.Name;
                contact.RawContact = item;
                allContacts.Add(contact);
            }
            shaimCore.ContactList.AnnounceMergedList(this);
        }

        void Presence_SubscriptionRequested(object sender,
            SubscriptionRequestEventArgs e)
        {
        }

        /// <summary>
        /// Without create, presence from a JID with no registered contact is ignored. One update
        /// event collects the changes of every matching contact. For example, Away to Online with
        /// an unchanged status message adds a change carrying only the Status flag.
        /// </summary>
        void Presence_ContactStatusChange(object sender,
            ContactStatusChangeEventArgs e)
        {
            var cList = GetContacts(e.Contact);
            if (cList.Count > 0)
            {
                ShaimContactUpdateEvent evnt = new ShaimContactUpdateEvent();
                foreach (ShaimContact contact in cList)
                {
                    ContactChangeTypes changeType = ContactChangeTypes.None;
                    // PresenceToShaimStatus maps Away, DoNotDisturb and ExtendedAway all to Away,
                    // so switching among them produces no status change.
                    ContactStatus newStatus = PresenceToShaimStatus(e.CurrentStatus);
                    if (contact.Status != newStatus)
                    {
                        shaimCore.ContactList.UpdateContactStatus(contact, newStatus);
                        changeType |= ContactChangeTypes.Status;
                    }
                    if (contact.Info.StatusMessage != e.StatusMessage)
                    {
                        contact.Info.StatusMessage = e.StatusMessage;
                        changeType |= ContactChangeTypes.StatusMessage;
                    }
                    if (changeType != ContactChangeTypes.None)
                        evnt.Changes.Add(new ContactChange(contact, changeType));
                }
                shaimCore.RaiseShaimEvent(evnt);
            }
        }

        /// <summary>
        /// Sends only while connected and only for contacts owned by this plugin. The target is the
        /// JID of the RosterItem held in RawContact, which is the bare Jid for contacts created
        /// from incoming messages.
        /// </summary>
        void shaimCore_MessageSent(ShaimMessageSentEvent evnt)
        {
            if (IsConnected)
            {
                ShaimContact contact = evnt.Contact;
                if (contact != null && contact.Protocol == this)
                {
                    renvevio.JabberLib.RosterItem rosterItem =
                        contact.RawContact as
                        renvevio.JabberLib.RosterItem;
                    this.session.Messages.SendMessage(rosterItem.JID,
                        evnt.Message);
                }
            }
        }

        // Called when a message is received from a Jabber contact
        void Messages_MessageReceived(object sender,
            MessageReceivedEventArgs e)
        {
            // create is true, so an unknown sender gets a contact registered first; contactList
            // always has at least one entry and the first match is used.
            List<ShaimContact> contactList = GetContacts(e.From, true);
            ShaimMessageReceivedEvent msgEvent =
                new ShaimMessageReceivedEvent();

            msgEvent.ChatRoom = null;
            msgEvent.Contact = contactList[0];
            msgEvent.Flags = MessageFlags.None;
            msgEvent.Message = e.Message;
            shaimCore.RaiseShaimEvent(msgEvent);
        }
        #endregion

        #region IComparable Members

        /// <summary>
        /// Orders plugins by plugin name, then by username; anything that is not a protocol plugin
        /// compares as -1.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is IProtocolPlugin)
            {
                IProtocolPlugin oppPlug = obj as IProtocolPlugin;
                int i = this.PluginInfo.Name.CompareTo(
                    oppPlug.PluginInfo.Name);
                if (i == 0)
                    i = this.Username.CompareTo(
                        oppPlug.Username);
                return i;
            }
            return -1;
        }
        #endregion

        //=======================================================================
        public override bool Equals(object obj)
        {
            // Two plugin instances with the same plugin name and username are equal.
            return CompareTo(obj) == 0;
        }

        //=======================================================================
        public override int GetHashCode()
        {
            // Hashes the same two strings CompareTo uses, so equal plugins share a hash code.
            return (this.PluginInfo.Name + "/" + this.Username).GetHashCode();
        }

        private List<ShaimContact> GetContacts(renvevio.JabberLib.Jid jid)
        {
            return GetContacts(jid, false);
        }
        /// <summary>
        /// Matches contacts whose Name equals jid.ToString(false), the same form
        /// Roster_RosterFinished registers names with. With create, an unmatched JID gets a new
        /// contact at position 0 in group "" with group index 0, added both to allContacts and to
        /// the result.
        /// </summary>
        private List<ShaimContact> GetContacts(renvevio.JabberLib.Jid jid,
            bool create)
        {
            List<ShaimContact> contacts = new List<ShaimContact>();

            string targetJid = jid.ToString(false);
            foreach (ShaimContact contact in allContacts)
            {
                if (contact.Name == targetJid)
                    contacts.Add(contact);
            }

            if (create && contacts.Count == 0)
            {
                ShaimContact contact = shaimCore.ContactList.RegisterContact(this,
                    jid.ToString(false), 0, "", 0);
                // not on the roster: the reply goes to the sender's bare Jid
                contact.RawContact = new renvevio.JabberLib.RosterItem(
                    new renvevio.JabberLib.Jid(jid.Node, jid.Domain));
                allContacts.Add(contact);
                contacts.Add(contact);
            }

            return contacts;
        }

        /// <summary>
        /// Keys are compared in lower case and unknown keys are skipped. The port arrives as a long
        /// prompt value and is narrowed to int.
        /// </summary>
        private void LoadConfig()
        {
            foreach (ShaimConfigPrompt prompt in
                shaimCore.LoadProtocolSettings(protocolInfo))
            {
                switch (prompt.PluginOption.PreferenceKey.ToLower())
                {
                    case "server":
                        server = (prompt as ShaimConfigStringPrompt).Value;
                        break;
                    case "port":
                        port = (int)
                            (prompt as ShaimConfigLongPrompt).Value;
                        break;
                    case "domain":
                        domain = (prompt as ShaimConfigStringPrompt).Value;
                        break;
                    case "resource":
                        resource = (prompt as ShaimConfigStringPrompt).Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Only Available maps to Online; the three away-like presences map to Away; None,
        /// Unavailable and any other value map to Offline.
        /// </summary>
        private static ContactStatus PresenceToShaimStatus(
            Presence presence)
        {
            switch (presence)
            {
                case Presence.Available:
                    return ContactStatus.Online;
                case Presence.Away:
                case Presence.DoNotDisturb:
                case Presence.ExtendedAway:
                    return ContactStatus.Away;
                case Presence.None:
                case Presence.Unavailable:
                    return ContactStatus.Offline;
                default:
                    return ContactStatus.Offline;
            }
        }
    }
}
