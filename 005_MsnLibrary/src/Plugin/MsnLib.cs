/*
 * Adapts an MSN Session to the host's plugin interfaces. Host sent-message and sign-out events
 * arrive through handlers registered in the constructor and become Session calls, while the
 * _session_* handlers turn Session events into host events raised through the core. Connect loads
 * the account's server settings and starts a session. When login completes, the library's user
 * list is turned into host contacts kept in _allcontacts, which later lookups by User scan.
 * Presence set by the host (idle time, away messages) is mapped onto UserStatus values on the
 * session, and each contact's status text is cached in _messages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.ObjectModel;
using renvevio.shaim;
using System.Text.RegularExpressions;
using System.IO;
using System.ComponentModel;
using renvevio.MsnLib;
using Group = renvevio.MsnLib.Group;

namespace MsnLib
{
    public partial class MsnLib : IProtocolPlugin, IPlugin, IDisposable, IComparable, IContactListProtocol, ITypingNotificationPlugin, IIdleTimePlugin, IAwayMessagePlugin, IFileTransferPlugin, IUserInfoPlugin
    {
        private Session _session;
        private ICore shaimCore;
        /// <summary>
        /// Every host contact created for this account: one per user and group pair from
        /// ProcessUserList, plus any created on demand by GetContacts. Lookups by User scan this
        /// list.
        /// </summary>
        private List<ShaimContact> _allcontacts = new List<ShaimContact>();
        private string _acctpass;
        private ShaimProtocolInfo _info;
        /// <summary>
        /// Last status text derived from each contact's UserStatus, compared with each new update
        /// so a Message change is flagged only when the text differs.
        /// </summary>
        private SortedList<ShaimContact, string> _messages = new SortedList<ShaimContact,string>();
        /// <summary>
        /// Minutes idle as last given to SetIdleTime; zero means not idle, which RemoveAwayMessage
        /// uses to choose between Available and Idle.
        /// </summary>
        private int _idletime;

        private bool _enablelogging = true;
        /// <summary>
        /// Defaults kept until LoadConfig finds "server" or "port" entries in the account's
        /// settings.
        /// </summary>
        private string _server = "messenger.hotmail.com";
        private int _port = 1863;

        private System.Text.Encoding _encoding = System.Text.Encoding.UTF8;

        /// <summary>
        /// Registers for host sent-message and sign-out events and makes sure an msn_icons folder
        /// exists under the core's preference directory.
        /// </summary>
        public MsnLib(ICore core)
        {
            shaimCore = core;

            shaimCore.RegisterHandler(this, new ShaimMessageSentEvent.Handler(SendMessage));
            shaimCore.RegisterHandler(this, new ShaimSignOutEvent.Handler(Disconnect));
            if (!Directory.Exists(Path.Combine(shaimCore.PrefDir, "msn_icons")))
                Directory.CreateDirectory(Path.Combine(shaimCore.PrefDir, "msn_icons"));
        }

        #region Public Members
        public bool EnableLogging { get { return _enablelogging; } set { _enablelogging = value; } }

        public void Connect(ShaimProtocolInfo info, string accountpassword)
        {
            // A session that is still logged in is logged out first, so the old connection is not
            // left running beside the new one.
            if (_session != null && _session.IsLoggedIn)
            {
                _session.Logout();
            }

            shaimCore.LogMessage(this, ShaimLogLevel.Low, "Connect() started");

            _info = info;
            _acctpass = accountpassword;

            // Settings are read before StartSession so the server and port taken from them are
            // already in place.
            LoadConfig();

            StartSession();
        }

        public void ReconnectExistingSession()
        {
            // An event with no Target passes the check in Disconnect, so this unmerges the
            // contacts and logs out before a new session starts.
            Disconnect(new ShaimSignOutEvent());
            StartSession();
        }

        public string Username {get { if (_info != null) { return _info.Username; } else { return ""; }}}

        public bool IsConnected { get { return (_session != null && _session.IsLoggedIn); } }

        /// <summary>
        /// Account names are compared lowercased, so input such as "ABC" becomes "abc".
        /// </summary>
        public string UsernameFormatter(string input)
        {
            return input.ToLower();
        }

        public ShaimPluginInfo PluginInfo { get { return shaimCore.FindPluginInfoByCaller(); } }

        public void Dispose()
        {
            shaimCore.UnregisterHandler(new ShaimMessageSentEvent.Handler(SendMessage));

            if (_session != null && _session.IsLoggedIn)
            {
                _session.Logout();
            }
        }

        /// <summary>
        /// Orders protocol plugins by plugin name, then by account username. Any object that is not
        /// an IProtocolPlugin sorts as less (-1), so Equals is false for it.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is IProtocolPlugin)
            {
                IProtocolPlugin other = obj as IProtocolPlugin;
                int value = this.PluginInfo.Name.CompareTo(other.PluginInfo.Name);
                if (value == 0) { value = this.Username.CompareTo(other.Username); }
                return value;
            }
            return -1;
        }

        public override bool Equals(object obj)
        {
            return (this.CompareTo(obj) == 0);
        }

        /// <summary>
        /// Built from the same two values CompareTo compares, so two instances that are Equal also
        /// get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (PluginInfo.Name + "/" + Username).GetHashCode();
        }

        #endregion

        #region Event Matching

        /// <summary>
        /// Maps each login step to a message and a fraction done, rising in steps of 0.2 from 0.2
        /// at connection to 1.0 while the contact list syncs. A step not listed still raises the
        /// event, with Message and PercentDone left unset.
        /// </summary>
        private void _session_LoginProgressUpdate(Session sess, LoginStep step)
        {
            ShaimConnectionStatusUpdateEvent update = new ShaimConnectionStatusUpdateEvent();
            update.Plugin = this;
            switch (step)
            {
                case LoginStep.StepOneConnectedToServer:
                    update.Message = "Connected to server";
                    update.PercentDone = 0.2;
                    break;
                case LoginStep.StepTwoConnectedToNexus:
                    update.Message = "Connected to Nexus";
                    update.PercentDone = 0.4;
                    break;
                case LoginStep.StepThreeConnectedToLoginServer:
                    update.Message = "Connected to login server";
                    update.PercentDone = 0.6;
                    break;
                case LoginStep.StepFourAuthenticated:
                    update.Message = "Authenticated";
                    update.PercentDone = 0.8;
                    break;
                case LoginStep.StepFiveSyncing:
                    update.Message = "Syncing contact list";
                    update.PercentDone = 1.0;
                    break;
            }
            shaimCore.RaiseShaimEvent(update);
        }

        /// <summary>
        /// Reduces the library's failure reasons to host errors: bad password and unknown username
        /// both become InvalidCredentials, and both connection failures become ServiceUnavailable.
        /// The host is told before the untargeted sign-out unmerges contacts and logs out.
        /// </summary>
        private void _session_LoginFailed(Session sess, LoginFailure reason)
        {
            shaimCore.LogMessage(this, ShaimLogLevel.Medium, "Login failed: {0}", reason);

            ShaimConnectionFailedEvent evnt = new ShaimConnectionFailedEvent();

            switch (reason)
            {
                case LoginFailure.BadPassword:
                    evnt.Error = ShaimProtocolError.InvalidCredentials;
                    break;
                case LoginFailure.CouldntConnectToNexus:
                    evnt.Error = ShaimProtocolError.ServiceUnavailable;
                    break;
                case LoginFailure.CouldntConnectToService:
                    evnt.Error = ShaimProtocolError.ServiceUnavailable;
                    break;
                case LoginFailure.UnknownUsername:
                    evnt.Error = ShaimProtocolError.InvalidCredentials;
                    break;
                default:
                    evnt.Error = ShaimProtocolError.UnknownError;
                    break;
            }
            evnt.Plugin = this;

            shaimCore.RaiseShaimEvent(evnt);
            Disconnect(new ShaimSignOutEvent());
        }

        /// <summary>
        /// Handles SessionDisconnected, which Session raises only for errors after login.
        /// Unavailability and shutdown both become ServiceUnavailable, and anything other than
        /// signing in elsewhere becomes UnknownError.
        /// </summary>
        private void _session_SessionDisconnected(Session sess, MsnErrorCode error)
        {
            ShaimProtocolErrorEvent evnt = new ShaimProtocolErrorEvent();
            switch (error)
            {
                case MsnErrorCode.ServerUnavailable:
                case MsnErrorCode.ServerShuttingDown:
                    evnt.Error = ShaimProtocolError.ServiceUnavailable;
                    break;
                case MsnErrorCode.SignedInElsewhere:
                    evnt.Error = ShaimProtocolError.SignedInElsewhere;
                    break;
                default:
                    evnt.Error = ShaimProtocolError.UnknownError;
                    break;
            }
            evnt.Plugin = this;
            shaimCore.RaiseShaimEvent(evnt);
        }

        /// <summary>
        /// Contacts must be registered before AnnounceMergedList so the announced list contains
        /// them; the completion event is raised last.
        /// </summary>
        private void _session_LoginComplete(Session sess)
        {
            shaimCore.LogMessage(this, ShaimLogLevel.Low, "Login complete");

            ProcessUserList(sess);

            shaimCore.ContactList.AnnounceMergedList(this);

            ShaimConnectionCompleteEvent evnt = new ShaimConnectionCompleteEvent();
            evnt.Plugin = this;
            shaimCore.RaiseShaimEvent(evnt);
        }

        /// <summary>
        /// Creates one host contact for every group a user belongs to, so a user in two groups
        /// yields two contacts that share the same RawContact. A user with no group gets a
        /// placeholder group with id -1 named Contacts, added to the User itself. Groups are sorted
        /// first so they are registered in sorted order.
        /// </summary>
        private void ProcessUserList(Session sess)
        {
            for (int i = 0; i < sess.Userlist.Users.Count; i++)
            {
                User u = sess.Userlist.Users[i];
                if (u.Groups.Count == 0) { u.Groups.Add(new Group(-1, "Contacts")); }
                u.Groups.Sort();
                foreach (Group g in u.Groups)
                {
                    // Passes the user's position in Userlist and the current number of host groups
                    // along with the group name.
                    ShaimContact c = shaimCore.ContactList.RegisterContact(this, u.Passport, i, g.DisplayName, shaimCore.ContactList.Groups.Count);
                    c.Name = u.Passport;
                    c.RawContact = u;
                    c.Alias = u.DisplayName;
                    c.Info.Email = u.Passport;
                    c.Info.IsMobile = u.IsMobile;
                    _allcontacts.Add(c);
                }
            }
        }

        /// <summary>
        /// Asks, without blocking (ShowModal false), whether a user who added this account may be
        /// added. The User travels in Data to whichever callback answers.
        /// </summary>
        private void _session_UserListAdditionRequest(Session sess, User user)
        {
            string message = "The user " + user.Passport;
            if (!string.IsNullOrEmpty(user.DisplayName))
            {
                message += "(" + user.DisplayName + ")";
            }
            message += " wants to be added to your contact list.  Do you want to add the user?";
            ShaimRequestDecisionEvent evnt = new ShaimRequestDecisionEvent();
            evnt.AvailableOptions = ShaimRequestDecisionEvent.UserOption.YesNo;
            evnt.Data = user;
            evnt.Caption = "Contact List";
            evnt.Message = message;
            evnt.Responses[ShaimRequestDecisionEvent.Decision.Yes] = new ShaimRequestDecisionEvent.ResponseHandler(UserListAdditionYes);
            evnt.Responses[ShaimRequestDecisionEvent.Decision.No] = new ShaimRequestDecisionEvent.ResponseHandler(UserListAdditionNo);
            evnt.ShowModal = false;
            shaimCore.RaiseShaimEvent(evnt);
        }
        /// <summary>
        /// A yes puts the requesting user on the Allow list.
        /// </summary>
        private void UserListAdditionYes(object data)
        {
            User u = data as User;
            _session.AddUserToList(u, UserListType.Allow);
        }

        /// <summary>
        /// A no puts the requesting user on the Block list.
        /// </summary>
        private void UserListAdditionNo(object data)
        {
            User u = data as User;
            _session.AddUserToList(u, UserListType.Block);
        }

        /// <summary>
        /// Updates every host contact tied to this User: alias, availability via GetContactStatus,
        /// and status text via GetContactStatusMessage. A change flag is added when its value
        /// differs from the current one. For example, a user going from Available to Busy maps to
        /// status Away and text "Busy" (previously ""), so both Availability and Message are
        /// flagged.
        /// </summary>
        private void _session_UserStatusUpdateReceived(Session sess, User user)
        {
            List<ShaimContact> contacts = GetContacts(user);

            ShaimContactUpdateEvent evnt = new ShaimContactUpdateEvent();
            ContactChangeTypes type = ContactChangeTypes.None;
            ContactStatus status = ContactStatus.Offline;
            string message = "";

            foreach (ShaimContact c in contacts)
            {
                c.Alias = user.DisplayName;
                status = GetContactStatus(user.Status);
                if (status != c.Status)
                {
                    shaimCore.ContactList.UpdateContactStatus(c, status);
                    type |= ContactChangeTypes.Availability;
                }
                message = GetContactStatusMessage(user.Status);
                if (GetCurrentStatusMessage(c) != message)
                {
                    SetCurrentStatusMessage(c, message);
                    type |= ContactChangeTypes.Message;
                }
                c.Info.IsMobile = user.IsMobile;
                evnt.Changes.Add(new ContactChange(c, type));
            }
            shaimCore.RaiseShaimEvent(evnt);
        }

        /// <summary>
        /// The personal message is stored as the contact's profile text, not in _messages, and each
        /// contact is reported with a Message change.
        /// </summary>
        private void _session_PersonalMessageReceived(Session sess, User user, string message)
        {
            List<ShaimContact> contacts = GetContacts(user);

            ShaimContactUpdateEvent evnt = new ShaimContactUpdateEvent();
            foreach (ShaimContact c in contacts)
            {
                c.Info.Profile = message;
                evnt.Changes.Add(new ContactChange(c, ContactChangeTypes.Message));
            }
            shaimCore.RaiseShaimEvent(evnt);
        }

        private void _session_UserItemReceived(Session sess, User user)
        {
        }

        private void _session_GroupItemReceived(Session sess, Group group)
        {
        }

        #endregion

        #region Signin Handling

        /// <summary>
        /// Acts only on sign-outs aimed at this plugin or at no plugin; an event for another plugin
        /// is ignored. Contacts are unmerged from the host list before the session logs out.
        /// </summary>
        private void Disconnect(ShaimSignOutEvent evnt)
        {
            if (evnt.Target == null || evnt.Target == this)
            {
                if (_session != null)
                {
                    shaimCore.ContactList.Unmerge(this);
                    _session.Logout();
                }
            }
        }

        #endregion

        #region IM handling

        /// <summary>
        /// A chat room belonging to this plugin is handled first and ends the call. A contact is
        /// messaged only when its RawContact is a library User, using its passport as the address.
        /// </summary>
        private void SendMessage(ShaimMessageSentEvent evnt)
        {
            if (evnt.ChatRoom != null && evnt.ChatRoom.Protocol == this)
            {
                SendChatRoomMessage(evnt);
                return;
            }
            if (evnt.Contact != null && evnt.Contact.Protocol == this)
            {
                User u = evnt.Contact.RawContact as User;
                if (u != null)
                {
                    _session.SendMessage(u.Passport, evnt.Message);
                }
            }
        }

        private void SendChatRoomMessage(ShaimMessageSentEvent evnt)
        {
            renvevio.MsnLib.ChatRoom chatroom = evnt.ChatRoom.RawChat as renvevio.MsnLib.ChatRoom;
            _session.SendMessageToChatroom(chatroom, evnt.Message);
        }

        /// <summary>
        /// Passing create true means a typing user who is not on the contact list still gets a
        /// contact, so index 0 always exists.
        /// </summary>
        private void _session_TypingNotificationReceived(Session sess, User user)
        {
            ShaimTypingNotificationReceivedEvent evnt = new ShaimTypingNotificationReceivedEvent();
            evnt.Contact = GetContacts(user, true)[0];
            evnt.Notification = ShaimTypingNotification.Typing;

            shaimCore.RaiseShaimEvent(evnt);
        }

        /// <summary>
        /// Incoming text is passed on as the received HTML, outside any chat room and with no
        /// flags.
        /// </summary>
        private void _session_MessageReceived(Session sess, User user, string htmlmessage)
        {
            ShaimMessageReceivedEvent evnt = new ShaimMessageReceivedEvent();
            evnt.ChatRoom = null;
            evnt.Contact = GetContacts(user, true)[0];
            evnt.Flags = MessageFlags.None;
            evnt.Message = htmlmessage;

            shaimCore.RaiseShaimEvent(evnt);
        }

        /// <summary>
        /// A nudge arrives as an ordinary received message flagged Nudge, with text naming the
        /// contact parent's display name.
        /// </summary>
        private void _session_NudgeReceived(Session sess, User user)
        {
            ShaimMessageReceivedEvent evnt = new ShaimMessageReceivedEvent();
            evnt.ChatRoom = null;
            evnt.Contact = GetContacts(user, true)[0];
            evnt.Flags = MessageFlags.Nudge;
            evnt.Message = string.Format("{0} has sent you a nudge", evnt.Contact.Parent.DisplayName);

            shaimCore.RaiseShaimEvent(evnt);
        }

        /// <summary>
        /// Registers an incoming transfer with the host. The cookie is kept as InternalKey, which
        /// CancelFileTransfer later hands back to the session. Progress starts at 0 of the
        /// announced size.
        /// </summary>
        private void _session_FileTransferInvitationReceived(Session sess, User inviter, string filename, long filesize, string cookie, MemoryStream preview)
        {
            ShaimContact contact = GetContacts(inviter, true)[0];

            ShaimFileTransfer filetransfer = new ShaimFileTransfer(this, contact, true);
            filetransfer.InternalKey = cookie;
            filetransfer.UpdateProgress(0, filesize);
            filetransfer.Message = "";

            ShaimFileTransferInvitationEvent inviteevnt = new ShaimFileTransferInvitationEvent();
            inviteevnt.FileName = filename;
            inviteevnt.FileSize = filesize;
            inviteevnt.FileTransfer = filetransfer;
            inviteevnt.Message = "";

            shaimCore.RaiseShaimEvent(inviteevnt);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Reads the account's saved prompts. Keys match case-insensitively, "port" arrives as a
        /// long and is narrowed to int, and any other key is ignored.
        /// </summary>
        private void LoadConfig()
        {
            IList<ShaimConfigPrompt> config = shaimCore.LoadProtocolSettings(_info);
            foreach (ShaimConfigPrompt prompt in config)
            {
                switch (prompt.PluginOption.PreferenceKey.ToLower())
                {
                    case "server":
                        _server = ((ShaimConfigStringPrompt)prompt).Value;
                        break;
                    case "port":
                        _port = (int)((ShaimConfigLongPrompt)prompt).Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Assigning by index adds or replaces the cached text for the contact.
        /// </summary>
        private void SetCurrentStatusMessage(ShaimContact sc, string newmessage)
        {
            _messages[sc] = newmessage;
        }

        /// <summary>
        /// A contact with no cached text counts as "", so the first non-empty status text is always
        /// reported as a change.
        /// </summary>
        private string GetCurrentStatusMessage(ShaimContact sc)
        {
            if (_messages.ContainsKey(sc))
            {
                return _messages[sc];
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Only the away-like statuses have text. Every other value, such as Available, Idle or
        /// Offline, gives "", which clears a previous message on the next update.
        /// </summary>
        private string GetContactStatusMessage(UserStatus userStatus)
        {
            switch (userStatus)
            {
                case UserStatus.Away: return "Away";
                case UserStatus.BeRightBack: return "Be right back";
                case UserStatus.Busy: return "Busy";
                case UserStatus.Lunch: return "Out to lunch";
                case UserStatus.Phone: return "On the phone";
                default: return "";
            }
        }

        /// <summary>
        /// Hidden users show as Offline, and every status not listed here, such as Busy or Lunch,
        /// collapses to Away.
        /// </summary>
        private ContactStatus GetContactStatus(UserStatus userStatus)
        {
            switch (userStatus)
            {
                case UserStatus.Offline: return ContactStatus.Offline;
                case UserStatus.Available: return ContactStatus.Available;
                case UserStatus.Idle: return ContactStatus.Idle;
                case UserStatus.Hidden: return ContactStatus.Offline;
                default: return ContactStatus.Away;
            }
        }

        /// <summary>
        /// Matches contacts by reference to the User object, so a different User instance with the
        /// same passport is not found by the first pass.
        /// </summary>
        private List<ShaimContact> GetContacts(User u, bool create = false)
        {
            List<ShaimContact> contacts = new List<ShaimContact>();
            foreach (ShaimContact c in _allcontacts)
            {
                if (c.RawContact as User == u) //yes reference equality
                {
                    contacts.Add(c);
                }
            }
            if (create && contacts.Count == 0)
            {
                // a user who is not on the contact list: shown as not on the list, once
                ShaimContact c = _allcontacts.Find(other => other.Name == u.Passport);
                // A contact already made for this passport is reused even if its RawContact is
                // another User instance, so repeated events from the same stranger register
                // nothing new.
                if (c == null)
                {
                    // Registered with no group or position, unlike the contacts from
                    // ProcessUserList.
                    c = shaimCore.ContactList.RegisterContact(this, u.Passport);
                    c.RawContact = u;
                    c.Alias = u.DisplayName;
                    _allcontacts.Add(c);
                }
                contacts.Add(c);
            }
            return contacts;
        }

        #endregion

        #region IContactListProtocol Members
        public void AddGroup(string groupname)
        {
            throw new ShaimNotImplementedException(this);
        }

        public void AddContact(string account, string alias, string groupname)
        {
            throw new ShaimNotImplementedException(this);
        }

        public void RenameGroup(string oldgroupname, string newgroupname)
        {
            throw new ShaimNotImplementedException(this);
        }

        public void SetAlias(ShaimContact contact, string alias)
        {
            throw new ShaimNotImplementedException(this);
        }

        public void EditContact(ShaimContact contact, ShaimContactListChangeTypes change)
        {
            throw new ShaimNotImplementedException(this);
        }

        public void RemoveGroup(string groupname)
        {
            throw new ShaimNotImplementedException(this);
        }

        public void RemoveContact(ShaimContact contact)
        {
            throw new ShaimNotImplementedException(this);
        }
        #endregion

        #region ITypingNotificationPlugin Members

        /// <summary>
        /// Only the Typing state is sent; other states do nothing. When the contact sits in a chat
        /// room the notice goes to that room's switchboard, otherwise to the user by passport.
        /// </summary>
        public void SendTypingNotification(ShaimContact contact, ShaimTypingNotification notification)
        {
            if (notification == ShaimTypingNotification.Typing && contact.RawContact is User)
            {
                if (contact.Parent is renvevio.shaim.ChatRoom)
                {
                    renvevio.shaim.ChatRoom c = contact.Parent as renvevio.shaim.ChatRoom;
                    _session.SendTypingNotificationToChatroom(c.RawChat as renvevio.MsnLib.ChatRoom);
                }
                else
                {
                    _session.SendTypingNotification((contact.RawContact as User).Passport);
                }
            }
        }

        #endregion

        #region IIdleTimePlugin Members

        /// <summary>
        /// Zero minutes means the user is back: with no active away message the status returns to
        /// Available, otherwise the away status is rebuilt from that message's text. A nonzero time
        /// only turns Available into Idle, so an away status set earlier is kept.
        /// </summary>
        public void SetIdleTime(ref int minutes)
        {
            _idletime = minutes;

            if (minutes == 0)
            {
                if (shaimCore.ActiveAccount.ActiveMessage == null)
                {
                    _session.Status = UserStatus.Available;
                }
                else
                {
                    string message = shaimCore.ActiveAccount.ActiveMessage.Message;
                    SetAwayMessage(message);
                }
            }
            else if (_session.Status == UserStatus.Available)
            {
                _session.Status = UserStatus.Idle;
            }
        }

        #endregion

        #region IAwayMessagePlugin Members

        /// <summary>
        /// Without text the status is plain Away.
        /// </summary>
        public void SetAwayMessage()
        {
            _session.Status = UserStatus.Away;
        }

        /// <summary>
        /// Picks a status from keywords in the lowercased text, tested in the order shown. For
        /// example, "Busy, brb" gives BeRightBack because brb is tested first, and text with no
        /// keyword gives Away.
        /// </summary>
        public void SetAwayMessage(string message)
        {
            string lowerMessage = message.ToLower();

            if (lowerMessage.IndexOf("brb") != -1 || lowerMessage.IndexOf("be right back") != -1)
            {
                _session.Status = UserStatus.BeRightBack;
            }
            else if (lowerMessage.IndexOf("busy") != -1)
            {
                _session.Status = UserStatus.Busy;
            }
            else if (lowerMessage.IndexOf("lunch") != -1)
            {
                _session.Status = UserStatus.Lunch;
            }
            else if (lowerMessage.IndexOf("phone") != -1)
            {
                _session.Status = UserStatus.Phone;
            }
            else
            {
                _session.Status = UserStatus.Away;
            }
        }

        /// <summary>
        /// Returns to Idle rather than Available if SetIdleTime last reported a nonzero time.
        /// </summary>
        public void RemoveAwayMessage()
        {
            if (_idletime == 0)
            {
                _session.Status = UserStatus.Available;
            }
            else
            {
                _session.Status = UserStatus.Idle;
            }
        }

        #endregion

        #region IFileTransferPlugin Members

        public ShaimFileTransfer SendFile(ShaimContact recipient, string filename, string message)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void AcceptFileTransfer(ShaimFileTransfer transfer)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The key is the cookie stored when the invitation arrived.
        /// </summary>
        public void CancelFileTransfer(ShaimFileTransfer transfer)
        {
            _session.CancelFileTransfer(transfer.InternalKey as string);
        }

        #endregion

        #region IUserInfoPlugin Members

        /// <summary>
        /// Turns HTML into plain text for the session's personal message: &lt;br/&gt; and
        /// &lt;/p&gt; become line breaks, other tags (including a bare &lt;br&gt; with no slash)
        /// are removed, and the result is cut to 255 characters. For example,
        /// "Hi&lt;br/&gt;there&lt;/p&gt;" becomes "Hi\r\nthere\r\n". Null or empty input yields "".
        /// Nothing is set when there is no session.
        /// </summary>
        public void SetUserInfo(string information)
        {
            string msg = "";
            if (!string.IsNullOrEmpty(information))
            {
                msg = Regex.Replace(information, "<br\\s*/>", "\r\n", RegexOptions.IgnoreCase);
                msg = Regex.Replace(msg, "</p>", "\r\n", RegexOptions.IgnoreCase);
                // The pattern is non-greedy, so each tag is removed on its own rather than
                // everything between the first < and the last >.
                msg = Regex.Replace(msg, "<.*?>", "", RegexOptions.IgnoreCase);
            }
            if (_session != null) { _session.PersonalMessage = (msg.Length > 255 ? msg.Substring(0, 255) : msg); }
        }

        #endregion
    }
}
