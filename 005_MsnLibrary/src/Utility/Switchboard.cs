/*
 * Runs one switchboard session on top of its own ServerConnection and that connection's
 * CommandProcessor, turning incoming server commands and message payloads into Session callbacks.
 * Connect asks for a server by sending an XFR transaction through the session's notification
 * board, and ConnectToServer then opens the socket. When the socket connects, the switchboard
 * sends ANS if it was invited and USR if it requested the session; USR replies trigger the pending
 * CAL invites. Outgoing messages are queued until the connection is up and at least one
 * participant is known, and JOI flushes that queue. Once a second participant arrives, the
 * switchboard turns into a chat room, and later events are routed to the chat-room callbacks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace renvevio.MsnLib.Utility
{
    public class Switchboard
    {
        /// <summary>
        /// Shared counter for switchboard ids: each constructor takes the current value and then
        /// increments it, so ids start at 0.
        /// </summary>
        internal static int MasterID = 0;

        private SwitchboardType _type;
        private SwitchboardSubType _subtype;
        private readonly Session _parent;
        private readonly ServerConnection _conn;
        private readonly CommandProcessor _proc;
        private string _imuser;
        private string _authkey;
        private string _sessionid;
        private bool _hasbeeninvited;
        private bool _hasbeenclosed;
        private int _currentusers;
        private int _totalusers;
        private readonly int _id;
        /// <summary>
        /// Starts true and becomes false when AddUser runs or when an invited switchboard connects;
        /// CanSendMessages needs it false, so sends are queued until then.
        /// </summary>
        private bool _isempty = true;
        private readonly List<User> _users = new List<User>();
        /// <summary>
        /// Holds messages sent while CanSendMessages is false; every access in this class locks the
        /// queue, and ProcessQueue drains it in first-in order.
        /// </summary>
        private readonly Queue<Message> _messagequeue = new Queue<Message>();
        private readonly List<Message> _waitingforack = new List<Message>();
        /// <summary>
        /// Passports that callers add through UsersToInvite; UsrCmd sends one CAL per entry after
        /// the USR reply and then empties the list.
        /// </summary>
        private readonly List<string> _userstoinvite = new List<string>();

        /// <summary>
        /// Compared with the Application-GUID field in TransferMsg to tell file-transfer
        /// invitations from audio/video ones.
        /// </summary>
        private const string FILETRANSFERGUID = "{5D3E02AB-6190-11d3-BBBB-00C04F795683}";
        private const string AVTRANSFERGUID = "{02D3C01F-BF30-4825-A83A-DE7AF41648AA}";

        /// <summary>
        /// Placeholder {0} takes the client version and {1} takes Y or N from IsClientLogging; each
        /// header line ends in CRLF.
        /// </summary>
        private const string CLIENTCAPS = "Client-Name: MsnLib/{0}\r\nChat-Logging: {1}\r\n";

        public Switchboard(Session parent, SwitchboardType type)
        {
            _id = MasterID++;
            _type = type;
            _parent = parent;
            _conn = new ServerConnection(parent, ServerConnectionType.SwitchBoard);
            _proc = _conn.CommandProc;
            _proc.Data = this;
            // The switchboard joins the session's Switches list as soon as it is built, before any
            // connection exists; ByeCmd and CalErr are the places that remove it.
            _parent.Switches.Add(this);

            InitProcessorRegistry();
        }

        /// <summary>
        /// Prompts the creation of a switchboard.  The RequestSwitchboard action must be defined for the server to receive the XFR command
        /// </summary>
        public void Connect()
        {
            // Sent on the notification board's processor because this switchboard's own connection
            // is not open yet; the transaction's Data is this switchboard.
            Transaction trans = new Transaction(_proc, "XFR", "{0}", "SB");
            trans.Data = this;
            _parent.NotificationBoard.Processor.SendTransaction(trans);
        }

        internal void ConnectToServer(string server, int port)
        {
            // Handlers are attached before Connect because the connection raises Connected from
            // its own socket callback once the connection attempt succeeds.
            _conn.Connected += _conn_Connected;
            _conn.Disconnected += _conn_Disconnected;
            _conn.ConnectionLost += _conn_ConnectionLost;
            _conn.Connect(server, port);
        }

        private void _conn_ConnectionLost(ServerConnection conn, string error)
        {
        }

        private void _conn_Disconnected(ServerConnection conn)
        {
        }

        private void _conn_Connected(ServerConnection conn)
        {
            // An invited switchboard answers with ANS using the username, auth key and session id,
            // and clears _isempty at once so sends can go out without waiting for JOI.
            if (HasBeenInvited)
            {
                _isempty = false;
                _proc.SendCommand("ANS", "{0} {1} {2}", _parent.Username, AuthKey, SessionID);
                return;
            }
            // A requested switchboard logs in with USR and stays empty until a JOI or IRO adds
            // someone.
            _proc.SendCommand("USR", "{0} {1}", _parent.Username, AuthKey);
        }

        /// <summary>
        /// Disconnects a switchboard
        /// </summary>
        public void Disconnect()
        {
            if (_conn.IsConnected)
            {
                // OUT is written as raw bytes before the socket is closed, and only while
                // connected; otherwise nothing is sent or closed.
                _conn.SendPacket(Encoding.UTF8.GetBytes("OUT\r\n"));
                _conn.Disconnect();
            }
        }

        #region User group functions
        public void AddUser(string passport)
        {
            // A passport not found in the user list still gets a User object, so strangers can
            // take part.
            User user = _parent.Userlist.FindUserByPassport(passport);
            if (user == null) // not on the contact list
                user = new User(_parent.Userlist, passport, passport);
            _users.Add(user);
            _currentusers++;
            _isempty = false;
            // Trace: the first IRO or JOI makes the count 1 and stays one-to-one; the second makes
            // it 2, switches the subtype to ChatRoom, registers a new ChatRoom and raises the
            // joined event for that user; a third only raises the joined event.
            if (_currentusers > 1)
            {
                if (_subtype == SwitchboardSubType.Default)
                {
                    _subtype = SwitchboardSubType.ChatRoom;
                    ChatRoom room = new ChatRoom(this);
                    _parent.Chatrooms.Add(room);
                }
                _parent.OnChatRoomUserJoined(_parent.FindChatroomBySwitchboard(this), user);
            }
        }
        #endregion

        public void SendClientCapabilities()
        {
            // Capabilities are dropped, not queued, when sending is not yet possible, because the
            // check comes before SendMessage.
            if (CanSendMessages)
            {
                var msg = new Message(MessageType.Capabilities);
                msg.ContentType = "text/x-clientcaps";
                msg.Flag = 'U';
                string payload = string.Format(CLIENTCAPS, "0.1", _parent.IsClientLogging ? "Y" : "N");
                msg.SetBinaryData(Encoding.UTF8.GetBytes(payload));
                SendMessage(msg);
            }
        }

        /// <summary>
        /// Sends all queued messages out the switchboard.  Should be called first after switchboard users' presence is established.
        /// </summary>
        public void ProcessQueue()
        {
            // Called from JoiCmd after a participant is added; it does nothing while sending is
            // impossible, and otherwise sends every queued message under the lock.
            if (!CanSendMessages)
                return;
            lock (_messagequeue)
            {
                while (_messagequeue.Count > 0)
                    SendMessageNow(_messagequeue.Dequeue());
            }
        }

        #region Sending messages
        public void SendMessage(Message msg)
        {
            // Sends at once when the connection is up and someone is present; otherwise the
            // message waits for ProcessQueue.
            if (CanSendMessages)
            {
                SendMessageNow(msg);
                return;
            }
            lock (_messagequeue)
                _messagequeue.Enqueue(msg);
        }

        public void SendTypingNotification()
        {
            // Typing notifications are only sent immediately and are never queued.
            if (CanSendMessages)
            {
                var msg = new Message(MessageType.Typing);
                msg.SetAttribute("TypingUser", _parent.Username);
                SendMessageNow(msg);
            }
        }
        #endregion

        #region Inviting users
        /// <summary>
        /// Invites another user into the same switchboard
        /// </summary>
        /// <param name="passport">The user's passport address</param>
        public void InviteUser(string passport)
        {
            // CAL goes out on this switchboard's own processor, so it needs the switchboard
            // connection and not the notification board.
            Transaction trans = new Transaction(_proc, "CAL", "{0}", passport);
            _proc.SendTransaction(trans);
        }
        #endregion
        #region Command and Message Handling
        private void InitProcessorRegistry()
        {
            // Response handlers are keyed by the command sent and the reply received, for example
            // IRO and ANS replies to ANS; command handlers catch unsolicited server commands;
            // message handlers are keyed by payload content type.
            CommandRegistrar reg = _proc.Registry;
            reg.RegisterHandlerForServerResponse("ANS", "ANS", AnsCmd);
            reg.RegisterHandlerForServerResponse("ANS", "IRO", IroCmd);
            reg.RegisterHandlerForServerResponse("MSG", "ACK", AckCmd);
            reg.RegisterHandlerForServerResponse("MSG", "NAK", NakCmd);
            reg.RegisterHandlerForServerResponse("USR", "USR", UsrCmd);

            reg.RegisterHandlerForServerCommand("MSG", MsgCmd);
            reg.RegisterHandlerForServerCommand("JOI", JoiCmd);
            reg.RegisterHandlerForServerCommand("BYE", ByeCmd);
            reg.RegisterHandlerForServerCommand("OUT", OutCmd);

            reg.RegisterHandlerForError("MSG", MsgErr);
            reg.RegisterHandlerForError("CAL", CalErr);

            reg.RegisterHandlerForMessage("text/plain", PlainMsg);
            reg.RegisterHandlerForMessage("text/x-msmsgscontrol", ControlMsg);
            reg.RegisterHandlerForMessage("text/x-clientcaps", ClientMsg);
            reg.RegisterHandlerForMessage("text/x-clientinfo", ClientMsg);
            reg.RegisterHandlerForMessage("application/x-msnmsgrp2p", P2PMsg);
            reg.RegisterHandlerForMessage("text/x-mms-emoticon", null);
            reg.RegisterHandlerForMessage("text/x-mms-aniemoticon", null);
            reg.RegisterHandlerForMessage("text/x-msnmsgr-datacast", NudgeMsg);
            reg.RegisterHandlerForMessage("text/x-msmmsginvite", TransferMsg);
        }

        #region Command/Response handlers
        private void AnsCmd(CommandProcessor processor, MsnCommand command)
        {
        }

        private void IroCmd(CommandProcessor processor, MsnCommand command)
        {
            // Parameters[2] is read as the total user count (left at 0 if it fails to parse), and
            // Parameters[3] is the passport added as a participant.
            int.TryParse(command.Parameters[2], out _totalusers);
            AddUser(command.Parameters[3]);
        }

        private void AckCmd(CommandProcessor processor, MsnCommand command)
        {
        }

        private void NakCmd(CommandProcessor processor, MsnCommand command)
        {
        }

        private void UsrCmd(CommandProcessor processor, MsnCommand command)
        {
            // Invites are held back until the USR reply, then every queued passport is called and
            // the list is cleared so it is not invited twice.
            foreach (string passport in _userstoinvite)
                InviteUser(passport);
            _userstoinvite.Clear();
        }

        private void MsgCmd(CommandProcessor processor, MsnCommand command)
        {
            // The payload is parsed and the sender taken from the first parameter before the
            // message goes back to the processor, which routes it to the content-type handlers
            // registered above.
            Message msg = new Message(_parent, command);
            msg.ParsePayload(command.Payload);
            msg.RemoteUser = command.Parameters[0];
            processor.ProcessMessage(msg);
        }

        private void JoiCmd(CommandProcessor processor, MsnCommand command)
        {
            // Order matters: adding the user makes CanSendMessages true, so the queue flush and
            // the capabilities message that follow can actually be sent.
            AddUser(command.Parameters[0]);

            ProcessQueue();

            if (!_parent.UseHTTP)
                SendClientCapabilities();
        }

        private void ByeCmd(CommandProcessor processor, MsnCommand command)
        {
            // In a chat room, a leaving user is removed and announced, and the switchboard closes
            // only when the last user is gone; in one-to-one mode any BYE from a present user
            // closes it. A chat room without a matching ChatRoom object ignores the BYE.
            User user = GetSwitchboardUser(command.Parameters[0]);
            if (user != null)
            {
                if (SubType == SwitchboardSubType.ChatRoom)
                {
                    ChatRoom room = _parent.FindChatroomBySwitchboard(this);
                    if (room != null)
                    {
                        _users.Remove(user);
                        _parent.OnChatRoomUserLeft(room, user);
                        if (_users.Count == 0)
                        {
                            _parent.Switches.Remove(this);
                            Disconnect();
                        }
                    }
                    
                }
                else
                {
                    _parent.Switches.Remove(this);
                    Disconnect();
                    return;
                }
            }
            else // shouldn't ever happen
                Logging.WriteString("Received a BYE command on a switchboard for a user that isn't here: " + command.Parameters[0]);
        }

        private void OutCmd(CommandProcessor processor, MsnCommand command)
        {
        }
        #endregion
        #region Incoming message handlers
        private void PlainMsg(CommandProcessor processor, Message msg)
        {
            msg.Type = MessageType.Text;
            User user = GetSwitchboardUser(msg.RemoteUser);
            if (user != null)
            {
                string html = Message.TextMessageToHTML(msg);
                // The HTML text goes to the one-to-one callback for a Default switchboard and to
                // the chat-room callback otherwise.
                if (SubType == SwitchboardSubType.Default)
                {
                    _parent.OnMessageReceived(user, html);
                    return;
                }

                ChatRoom room = _parent.FindChatroomBySwitchboard(this);
                _parent.OnChatRoomMessageReceived(room, user, html);
            }
            else
                Logging.WriteString("Received a message for a user that isn't here: " + msg.RemoteUser);
        }

        private void ControlMsg(CommandProcessor processor, Message msg)
        {
            User user = GetSwitchboardUser(msg.RemoteUser);
            if (user != null)
            {
                // Only typing notifications, marked by a non-empty TypingUser attribute, raise
                // events; other control messages from known users are logged, and those from
                // unknown users are ignored.
                string typinguser = msg.Attributes("TypingUser");
                if (!string.IsNullOrEmpty(typinguser))
                {
                    if (SubType == SwitchboardSubType.Default)
                    {
                        _parent.OnTypingNotificationReceived(user);
                        return;
                    }
                    _parent.OnChatRoomTypingNotificationReceived(_parent.FindChatroomBySwitchboard(this), user);
                    return;
                }
                // Unhandled control message event
                Logging.WriteString(string.Format("Received unhandled control message from {0}:\r\n{1}", msg.RemoteUser,
                                                  msg.ToString()));
            }
        }

        private void ClientMsg(CommandProcessor processor, Message msg)
        {
        }

        private void NudgeMsg(CommandProcessor processor, Message msg)
        {
            User user = GetSwitchboardUser(msg.RemoteUser);
            if (user != null)
            {
                _parent.OnNudgeReceived(user);
                return;
            }
            Logging.WriteString("Received a nudge from a user who isn't here: " + msg.RemoteUser);
        }

        private void P2PMsg(CommandProcessor processor, Message msg)
        {
            var p2p = new P2PMessage(this, msg);
            p2p.ProcessMessage();
        }

        private void TransferMsg(CommandProcessor processor, Message msg)
        {
            User user = GetSwitchboardUser(msg.RemoteUser);
            if (user == null)
            {
                Logging.WriteString("Received a transfer message from a user not in the switchboard: " + msg.RemoteUser);
                return;
            }
            // Application-GUID is read with TryGetValue, so guid stays null when the field is
            // absent; the command is upper-cased, so "invite" matches INVITE, and commands not
            // listed are ignored.
            Dictionary<string, string> fields = msg.GetFieldsFromBody();
            string guid;
            fields.TryGetValue("Application-GUID", out guid); // replies carry none
            switch (fields["Invitation-Command"].ToUpper())
            {
                case "INVITE":
                    // For a file invitation, the file name, the size parsed as a long and the
                    // Invitation-Cookie are passed to the session event.
                    if (guid == FILETRANSFERGUID)
                        _parent.OnFileTransferInvitationReceived(user, fields["Application-File"],
                                                                 long.Parse(fields["Application-FileSize"]),
                                                                 fields["Invitation-Cookie"]);
                    else if (guid == AVTRANSFERGUID)
                    {
                        // Audio/Video Transfer over MSN
                    }
                    else
                        Logging.WriteString("Received unknown transfer guid: " + guid);
                    break;
                case "ACCEPT":
                    break;
                case "CANCEL":
                    _parent.OnFileTransferCancelled(fields["Invitation-Cookie"], fields["Cancel-Code"]);
                    break;
            }
        }
        #endregion
        #region Error handlers

        private void MsgErr(CommandProcessor processor, Transaction trans, int error)
        {
            Logging.WriteString("Got message error " + error + " on switchboard " + _id);
        }

        private void CalErr(CommandProcessor processor, Transaction trans, int error)
        {
            Logging.WriteString("Got CAL error " + error + " on switchboard " + _id);
            // Only a switchboard that never got a participant is dropped and disconnected; if
            // users are present, the failed CAL is just logged.
            if (IsEmpty)
            {
                // nobody to talk to: later messages to the user open a new switchboard
                _parent.Switches.Remove(this);
                Disconnect();
            }
        }

        #endregion
        #endregion
        #region Properties
        public string SessionID
        {
            get { return _sessionid; }
            set { _sessionid = value; }
        }

        public bool HasBeenInvited
        {
            get { return _hasbeeninvited; }
            set { _hasbeeninvited = value; }
        }

        public string IMUser
        {
            get { return _imuser; }
            set { _imuser = value; }
        }

        public string AuthKey
        {
            get { return _authkey; }
            set { _authkey = value; }
        }
        public bool HasBeenClosed
        {
            get { return _hasbeenclosed; }
            set { _hasbeenclosed = value; }
        }

        public bool IsEmpty
        {
            get { return _isempty; }
        }

        public SwitchboardType Type
        {
            get { return _type; }
        }

        public SwitchboardSubType SubType
        {
            get { return _subtype; }
            set { _subtype = value; }
        }

        public List<User> Participants
        {
            get { return _users; }
        }

        public List<string> UsersToInvite
        {
            get { return _userstoinvite; }
        }

        private bool CanSendMessages
        {
            get
            {
                // Both conditions are needed: an open socket with nobody joined still queues
                // messages.
                return _conn.IsConnected && !IsEmpty;
            }
        }

        public Session ParentSession
        {
            get { return _parent; }
        }

        #endregion
        #region Helper functions
        private void SendMessageNow(Message msg)
        {
            byte[] payload = msg.GeneratePayload();

            // The MSG parameters are the flag and the payload byte count; for example flag 'U'
            // with a 120-byte payload gives "U 120". The message and the transaction reference
            // each other.
            Transaction trans = new Transaction(_proc, "MSG", "{0} {1}", msg.Flag, payload.Length);
            trans.Data = msg;
            trans.Payload = payload;
            msg.Transaction = trans;
            _proc.SendTransaction(trans);
        }

        public User GetSwitchboardUser(string passport)
        {
            User user = null;
            foreach (User u in _users)
            {
                // Returns the first non-null participant whose passport matches exactly (ordinal,
                // case-sensitive string equality), or null when none does.
                if (u != null && u.Passport == passport)
                {
                    user = u;
                    break;
                }
            }
            return user;
        }
        #endregion

        public void SendFileTransferAck(string sid)
        {
            P2PInfo info = P2PMessage.GetInfoBySID(sid);
            if (info != null)
            {
                // A MsgID of 0 means none has been assigned yet, so one is generated; otherwise
                // the stored id is advanced by one.
                if (info.MsgID == 0)
                    info.GenerateMsgID();
                else
                    info.MsgID++;
                var msg = new Message(MessageType.SLP);
                msg.SetAttribute("P2P-Dest", info.Destination);
            }
        }

        public void SendFileTransferCancel(string sid)
        {
            P2PInfo info = P2PMessage.GetInfoBySID(sid);
            if (info == null)
                return;
            // The body ends with a blank line and a NUL, and Content-Length counts its UTF-8
            // bytes; for sid "12" that is 11 + 2 + 4 + 1 = 18.
            string body = "SessionID: " + sid + "\r\n\r\n\0";
            // Unlike SendFileTransferAck, an existing nonzero MsgID is reused as is, not
            // incremented.
            if (info.MsgID == 0)
                info.GenerateMsgID();
            var msgbody = new StringBuilder("MSNSLP/1.0 603 Decline\r\n");
            msgbody.AppendFormat("To: <msnmsgr:{0}>\r\n", info.Destination);
            msgbody.AppendFormat("From: <msnmsgr:{0}>\r\n", _parent.Username);
            msgbody.Append("Via: MSNSLP/1.0/TLP ;branch={" + info.BranchID + "}\r\n"); // from Invitation-Cookie
            msgbody.AppendFormat("CSeq: 1\r\n");
            msgbody.Append("Call-ID: {" + info.CallID + "}\r\n");
            msgbody.AppendFormat("Max-Forwards: 0\r\n");
            msgbody.Append("Content-Type: application/x-msnmsgr-sessionreqbody\r\n");
            msgbody.AppendFormat("Content-Length: {0}\r\n\r\n", Encoding.UTF8.GetByteCount(body));
            msgbody.Append(body);
            var msg = new Message(MessageType.SLP);
            msg.SetAttribute("P2P-Dest", info.Destination);
            msg.SetBinaryData(Encoding.UTF8.GetBytes(msgbody.ToString()));
            // The P2P header takes its id, offset and total size from the stored info for this
            // SID.
            msg.Header.MsgID = info.MsgID;
            msg.Header.Offset = info.Offset;
            msg.Header.TotalSize = info.TotalDataSize;
            SendMessage(msg);
            // The SID entry is removed right after SendMessage, even if the decline was only
            // queued.
            P2PMessage.RemoveInfoBySID(sid);
        }
    }
}
