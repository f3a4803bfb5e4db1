/*
 * Defines the library's session: the delegates and enums its events use, a holder for passport
 * login data, and Session, which owns the notification board, nexus, switchboards and chat rooms
 * for one account. Login builds a fresh user list, nexus and notification board and routes their
 * failures into OnLoginFailed or OnError. Internal On* methods raise the public events, some first
 * recording the item in the user list. Two flags track the phase: _isloggingin from Login until
 * completion or failure, and _isloggedin from OnLoginComplete until Logout. Together they decide
 * whether an error fails the login or ends the session.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using renvevio.MsnLib.Utility;

namespace renvevio.MsnLib
{
    public delegate void ChatRoomMessageReceivedHandler(Session sess, ChatRoom chatroom, User user, string htmlmessage);
    public delegate void ChatRoomTypingNotificationReceivedHandler(Session sess, ChatRoom chatroom, User user);
    public delegate void ChatRoomUserJoinedHandler(Session sess, ChatRoom chatroom, User user);
    public delegate void ChatRoomUserLeftHandler(Session sess, ChatRoom chatroom, User user);

    public delegate void FileTransferCancelledHandler(Session sess, string cookie, string reason);
    public delegate void FileTransferInvitationReceivedHandler(Session sess, User inviter, string filename, long filesize, string cookie, MemoryStream preview);

    public delegate void InitialEmailNotificationReceivedHandler(Session sess, int unreadInInbox, int unreadFolders);
    public delegate void EmailNotificationReceivedHandler(Session sess, string from, string subject);

    public delegate void LoginFailedHandler(Session sess, LoginFailure reason);
    public enum LoginFailure { UnknownUsername, BadPassword, CouldntConnectToService, CouldntConnectToNexus }

    public delegate void LoginCompleteHandler(Session sess);


    public delegate void GroupItemReceivedHandler(Session sess, Group group);

    /// <summary>
    /// Bit flags, each a power of two, so several capabilities combine with |; GetClientID uses
    /// only Basic.
    /// </summary>
    public enum ClientCapabilities { WinMobile = 1,
        Unknown1 = 2,
        InkGif = 4,
        InkIsf = 8,
        VideoChat = 16,
        Basic = 32,
        MsnMobile = 64,
        MsnDirectConnect = 128,
        WebMessenger = 256,
        DirectIM = 16384,
        Winks = 32768,
        Search = 65536 }

    public enum CurrentMedia { Music, Games, Office }

    /// <summary>
    /// What the profile message of the notification server tells about the passport login
    /// </summary>
    public class PassportInfo
    {
        public string Kv { get; set; }
        public string Sid { get; set; }
        public string Auth { get; set; }
        public string ClientIP { get; set; }
        public int ClientPort { get; set; }
        public long Sl { get; set; }
        public string Redirecter { get; set; }
    }

    /// <summary>
    /// One user's connection to the MSN service: login, contact list, presence and conversations
    /// </summary>
    public class Session
    {
        #region Events
        public event LoginProgressUpdateHandler LoginProgressUpdate;
        public event LoginFailedHandler LoginFailed;
        public event LoginCompleteHandler LoginComplete;
        public event SessionDisconnectedHandler SessionDisconnected;
        public event UserListAdditionRequestHandler UserListAdditionRequest;
        public event UserStatusUpdateReceivedHandler UserStatusUpdateReceived;
        public event PersonalMessageReceivedHandler PersonalMessageReceived;
        public event UserItemReceivedHandler UserItemReceived;
        public event GroupItemReceivedHandler GroupItemReceived;
        public event InitialEmailNotificationReceivedHandler InitialEmailNotificationReceived;
        public event EmailNotificationReceivedHandler EmailNotificationReceived;
        public event MessageReceivedHandler MessageReceived;
        public event TypingNotificationReceivedHandler TypingNotificationReceived;
        public event NudgeReceivedHandler NudgeReceived;
        public event ChatRoomMessageReceivedHandler ChatRoomMessageReceived;
        public event ChatRoomTypingNotificationReceivedHandler ChatRoomTypingNotificationReceived;
        public event ChatRoomUserJoinedHandler ChatRoomUserJoined;
        public event ChatRoomUserLeftHandler ChatRoomUserLeft;
        public event FileTransferInvitationReceivedHandler FileTransferInvitationReceived;
        public event FileTransferCancelledHandler FileTransferCancelled;
        #endregion

        /// <summary>
        /// Kept locally; the Status setter also forwards the value to the notification board when
        /// one exists.
        /// </summary>
        private UserStatus _status = UserStatus.Offline;
        private string _personalmessage = "";
        /// <summary>
        /// True from Login until the login completes or fails; errors in this phase fail the login
        /// instead of ending the session.
        /// </summary>
        private bool _isloggingin;
        /// <summary>
        /// True from OnLoginComplete until Logout; PersonalMessage reaches the server only while
        /// this is set.
        /// </summary>
        private bool _isloggedin;

        /// <summary>
        /// Sockets default to direct connections; ProxiedSocketFactory can be replaced through its
        /// setter.
        /// </summary>
        public Session(string username, string password)
        {
            Username = username;
            Password = password;
            ProxiedSocketFactory = ServerConnection.CreateDirectConnectSocket;
        }

        #region Public Properties
        public string Username { get; private set; }
        public string Password { get; private set; }
        public bool UseHTTP { get; set; }
        public bool IsClientLogging { get; set; }
        public User Self { get; set; }
        public UserList Userlist { get; private set; }
        public UserList PendingUsers { get; private set; }
        public Nexus Nexus { get; private set; }
        public PassportInfo PassportInfo { get; } = new PassportInfo();
        public ProxiedSocketFactoryDelegate ProxiedSocketFactory { get; set; }
        public List<Switchboard> Switches { get; } = new List<Switchboard>();
        public List<ChatRoom> Chatrooms { get; } = new List<ChatRoom>();
        public Notification NotificationBoard { get; private set; }
        public bool IsLoggedIn { get { return _isloggedin; } }

        /// <summary>
        /// Before Login has created NotificationBoard, a new status is only stored. After that,
        /// every assignment is forwarded, even while still logging in.
        /// </summary>
        public UserStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                if (NotificationBoard != null)
                    NotificationBoard.SetCurrentStatus(value);
            }
        }

        /// <summary>
        /// Before login the text is only stored; OnLoginComplete assigns it again so it is sent
        /// then.
        /// </summary>
        public string PersonalMessage
        {
            get { return _personalmessage; }
            set
            {
                _personalmessage = value;
                if (_isloggedin)
                    NotificationBoard.SetPersonalMessage(value);
            }
        }
        #endregion

        #region Login and logout
        /// <summary>
        /// Connects to the dispatch or notification server and logs in; LoginComplete or LoginFailed tells the end
        /// </summary>
        public void Login(string server, int port)
        {
            // Every login starts with an empty user list and pending list and a new nexus and
            // notification board.
            Userlist = new UserList();
            PendingUsers = new UserList();
            Nexus = new Nexus(this);
            // Nexus problems count as login failures: an authentication failure as BadPassword, a
            // connection failure as CouldntConnectToNexus.
            Nexus.AuthenticationFailed += (nexus, message) => OnLoginFailed(LoginFailure.BadPassword);
            Nexus.ConnectionFailed += (nexus, message) => OnLoginFailed(LoginFailure.CouldntConnectToNexus);
            NotificationBoard = new Notification(this);
            // A notification-board connection failure fails the login while logging in; afterwards
            // it is reported as ServerUnavailable through OnError.
            NotificationBoard.ConnectionFailed += (notification, error) =>
            {
                if (_isloggingin)
                    OnLoginFailed(LoginFailure.CouldntConnectToService);
                else
                    OnError(MsnErrorCode.ServerUnavailable);
            };
            // The flag is set before Connect so a failure reported during Connect is already
            // treated as a login failure.
            _isloggingin = true;
            NotificationBoard.Connect(server, port);
        }

        /// <summary>
        /// Clears both phase flags first, so later OnLoginFailed and OnError calls return without
        /// raising events again. The status field is set directly rather than through Status, so no
        /// status is forwarded to the notification board here.
        /// </summary>
        public void Logout()
        {
            _isloggingin = false;
            _isloggedin = false;
            _status = UserStatus.Offline;
            // Iterates a copy so that Switches may change while switchboards disconnect without
            // breaking the loop.
            foreach (Switchboard sb in Switches.ToArray())
                sb.Disconnect();
            Switches.Clear();
            Chatrooms.Clear();
            if (NotificationBoard != null)
                NotificationBoard.Disconnect();
            if (Nexus != null)
                Nexus.Disconnect();
        }

        /// <summary>
        /// Reports at most one failure per login. Logout clears _isloggingin, so a second failure,
        /// such as one from the nexus after one from the notification board, returns at the guard.
        /// </summary>
        private void OnLoginFailed(LoginFailure reason)
        {
            if (!_isloggingin)
                return;
            Logging.WriteString("Login failed: " + reason);
            Logout();
            if (LoginFailed != null)
                LoginFailed(this, reason);
        }
        #endregion

        #region Contact list and presence
        public void AddUserToList(User user, UserListType list)
        {
            NotificationBoard.AddContact(user.Passport, user.DisplayName, null, list);
        }

        /// <summary>
        /// Always "32", the numeric value of Basic.
        /// </summary>
        public string GetClientID()
        {
            return ((int)ClientCapabilities.Basic).ToString();
        }

        public void SetFriendlyName(string name)
        {
            Self.DisplayName = name;
        }
        #endregion

        #region Conversations
        /// <summary>
        /// Sends a text message to a user through the switchboard held with that user, opening one if there is none
        /// </summary>
        public void SendMessage(string passport, string text)
        {
            Message msg = new Message(MessageType.Text);
            msg.SetBinaryData(Encoding.UTF8.GetBytes(text));
            // An existing one-to-one switchboard is reused. Otherwise a new conversation
            // switchboard is created for the passport, the user is put on its invite list, and the
            // message is handed to it before Connect is called.
            Switchboard sb = FindSwitchboard(passport);
            if (sb != null)
            {
                sb.SendMessage(msg);
                return;
            }
            sb = new Switchboard(this, SwitchboardType.Conversation);
            sb.IMUser = passport;
            sb.UsersToInvite.Add(passport);
            sb.SendMessage(msg);
            sb.Connect();
        }

        /// <summary>
        /// A chat room already holds its switchboard, so no lookup or connect happens here.
        /// </summary>
        public void SendMessageToChatroom(ChatRoom room, string text)
        {
            Message msg = new Message(MessageType.Text);
            msg.SetBinaryData(Encoding.UTF8.GetBytes(text));
            room.Switchboard.SendMessage(msg);
        }

        /// <summary>
        /// With no open switchboard for the user, the notice is dropped rather than opening one.
        /// </summary>
        public void SendTypingNotification(string passport)
        {
            Switchboard sb = FindSwitchboard(passport);
            if (sb != null)
                sb.SendTypingNotification();
        }

        public void SendTypingNotificationToChatroom(ChatRoom room)
        {
            room.Switchboard.SendTypingNotification();
        }

        /// <summary>
        /// The cookie finds the P2P info, and its destination finds the switchboard; if either is
        /// missing, no cancel is sent.
        /// </summary>
        public void CancelFileTransfer(string cookie)
        {
            P2PInfo info = P2PMessage.GetInfoBySID(cookie);
            Switchboard sb = info == null ? null : FindSwitchboard(info.Destination);
            if (sb != null)
                sb.SendFileTransferCancel(cookie);
        }

        public ChatRoom FindChatroomBySwitchboard(Switchboard sb)
        {
            return Chatrooms.Find(room => room.Switchboard == sb);
        }

        /// <summary>
        /// Finds the one-to-one switchboard held with a user
        /// </summary>
        private Switchboard FindSwitchboard(string passport)
        {
            // Only Default subtype switchboards count, so one of any other subtype with the same
            // IMUser is skipped. Passports compare case-sensitively, and a copy of the list is
            // searched.
            return Switches.ToArray().FirstOrDefault(sb => sb.SubType == SwitchboardSubType.Default && sb.IMUser == passport);
        }
        #endregion

        #region Event raisers
        internal void OnLoginProgressUpdated(LoginStep step)
        {
            if (LoginProgressUpdate != null)
                LoginProgressUpdate(this, step);
        }

        /// <summary>
        /// A server error: during login it fails the login, afterwards it ends the session
        /// </summary>
        internal void OnError(MsnErrorCode error)
        {
            // During login, an authentication error becomes BadPassword and any other error
            // CouldntConnectToService. After login, the session is logged out before
            // SessionDisconnected is raised. Errors outside both phases are ignored.
            if (_isloggingin)
            {
                OnLoginFailed(error == MsnErrorCode.AuthenticationFailed ? LoginFailure.BadPassword : LoginFailure.CouldntConnectToService);
                return;
            }
            if (!_isloggedin)
                return;
            Logout();
            if (SessionDisconnected != null)
                SessionDisconnected(this, error);
        }

        /// <summary>
        /// Ignored unless a login is in progress. _isloggedin is set before Status and
        /// PersonalMessage are assigned, so the status is forwarded and the stored personal message
        /// is resent through its setter. The keepalive timer starts before handlers hear of
        /// completion.
        /// </summary>
        internal void OnLoginComplete()
        {
            if (!_isloggingin)
                return;
            _isloggingin = false;
            _isloggedin = true;
            Userlist.IsSyncing = false;
            Status = UserStatus.Available;
            if (_personalmessage != "")
                PersonalMessage = _personalmessage;
            NotificationBoard.StartKeepaliveTimer();
            if (LoginComplete != null)
                LoginComplete(this);
        }

        internal void OnUserStatusUpdateReceived(User user)
        {
            if (UserStatusUpdateReceived != null)
                UserStatusUpdateReceived(this, user);
        }

        internal void OnPersonalMessageReceived(User user, string message)
        {
            if (PersonalMessageReceived != null)
                PersonalMessageReceived(this, user, message);
        }

        internal void OnUserListAdditionRequest(User user)
        {
            if (UserListAdditionRequest != null)
                UserListAdditionRequest(this, user);
        }

        /// <summary>
        /// The user is added to Userlist before handlers run, so they can already find it there.
        /// </summary>
        internal void OnUserItemReceived(User user)
        {
            Userlist.Users.Add(user);
            if (UserItemReceived != null)
                UserItemReceived(this, user);
        }

        internal void OnGroupItemReceived(Group group)
        {
            // The group is added to Userlist before handlers run, as with users.
            Userlist.Groups.Add(group);
            if (GroupItemReceived != null)
                GroupItemReceived(this, group);
        }

        internal void OnInitialEmailNotificationReceived(int unreadInInbox, int unreadFolders)
        {
            if (InitialEmailNotificationReceived != null)
                InitialEmailNotificationReceived(this, unreadInInbox, unreadFolders);
        }

        internal void OnEmailNotificationReceived(string from, string subject)
        {
            if (EmailNotificationReceived != null)
                EmailNotificationReceived(this, from, subject);
        }

        internal void OnMessageReceived(User user, string htmlmessage)
        {
            if (MessageReceived != null)
                MessageReceived(this, user, htmlmessage);
        }

        internal void OnTypingNotificationReceived(User user)
        {
            if (TypingNotificationReceived != null)
                TypingNotificationReceived(this, user);
        }

        internal void OnNudgeReceived(User user)
        {
            if (NudgeReceived != null)
                NudgeReceived(this, user);
        }

        internal void OnChatRoomMessageReceived(ChatRoom room, User user, string htmlmessage)
        {
            if (ChatRoomMessageReceived != null)
                ChatRoomMessageReceived(this, room, user, htmlmessage);
        }

        internal void OnChatRoomTypingNotificationReceived(ChatRoom room, User user)
        {
            if (ChatRoomTypingNotificationReceived != null)
                ChatRoomTypingNotificationReceived(this, room, user);
        }

        internal void OnChatRoomUserJoined(ChatRoom room, User user)
        {
            if (ChatRoomUserJoined != null)
                ChatRoomUserJoined(this, room, user);
        }

        internal void OnChatRoomUserLeft(ChatRoom room, User user)
        {
            if (ChatRoomUserLeft != null)
                ChatRoomUserLeft(this, room, user);
        }

        /// <summary>
        /// No preview stream is passed on; handlers always receive null for it.
        /// </summary>
        internal void OnFileTransferInvitationReceived(User user, string filename, long filesize, string cookie)
        {
            if (FileTransferInvitationReceived != null)
                FileTransferInvitationReceived(this, user, filename, filesize, cookie, null);
        }

        internal void OnFileTransferCancelled(string cookie, string reason)
        {
            if (FileTransferCancelled != null)
                FileTransferCancelled(this, cookie, reason);
        }
        #endregion
    }
}
