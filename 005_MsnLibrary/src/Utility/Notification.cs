/*
 * Runs the client's side of the notification-server protocol: it opens a ServerConnection,
 * negotiates MSNP11, hands authentication to the session's Nexus, pulls the contact list and then
 * turns presence, list, e-mail and challenge traffic into calls on the parent Session. The
 * constructor wires the connection events and fills the CommandProcessor registry, so every reply,
 * unsolicited command, error code and MSG content type is routed by its code to a private handler
 * here. Login is a chain of replies: connect sends VER, VER sends CVR, CVR sends USR TWN I, the
 * nexus callback sends USR TWN S, USR OK sends BLP and SYN, and LSG/LST lines are counted until
 * they match the SYN totals. The sync counters, lastUserReceived and adcCache are instance state
 * shared between handlers. Keepalive PNGs only start once StartKeepaliveTimer is called.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Threading;
using System.Web;

namespace renvevio.MsnLib.Utility {
    /// <summary>
    /// One instance per session connection; handlers receive the CommandProcessor, whose Data is
    /// set to this instance in the constructor.
    /// </summary>
    public class Notification {
        /// <summary>
        /// True from a successful connect until loss or disconnect; SetCurrentStatus is a no-op
        /// while false, and the Disconnected event fires only on a true-to-false change.
        /// </summary>
        public bool InUse {
            get {
                return _inuse;
            }
            set {
                _inuse = value;
            }
        }

        /// <summary>
        /// Sent as the first field of every QRY reply and appended to the challenge inside
        /// Create11QryHash.
        /// </summary>
        private const string MSNP11PRODUCTID = "<product-id>";

        /// <summary>
        /// Appended to the server challenge before MD5 hashing in Create11QryHash; never sent on
        /// the wire by itself.
        /// </summary>
        private const string MSNP11CHALLENGE = "<product-key>";

        /// <summary>
        /// Body of a UUX payload: {0} takes the HTML-encoded personal message and {1} the
        /// current-media string.
        /// </summary>
        private const string UUXFORMAT = "<Data><PSM>{0}</PSM><CurrentMedia>{1}</CurrentMedia></Data>";

        /// <summary>
        /// The escaped backslashes make the field separator the two characters backslash and zero,
        /// not a NUL character.
        /// </summary>
        private const string MEDIAFORMAT = "MsnLib\\0{0}\\01\\0{1}\\0{2}\\0";

        private readonly Session parentSession;

        private readonly CommandProcessor _proc;

        private readonly ServerConnection serverConnection;

        private bool _inuse;

        /// <summary>
        /// Maps passport to the group id wanted for a contact whose forward-list ADC is still
        /// waiting for its reply; AdcCmd reads and removes the entry once the server returns the
        /// contact id.
        /// </summary>
        private readonly Dictionary<string, string> adcCache = new Dictionary<string, string>(5);

        /// <summary>
        /// Created stopped (infinite due time), so no PNG goes out until StartKeepaliveTimer
        /// changes the due time.
        /// </summary>
        private readonly Timer pngIntervalTimer;

        #region Events
        public event NotificationConnectionFailedHandler ConnectionFailed;

        public event NotificationDisconnectedHandler Disconnected;
        #endregion

        /// <summary>
        /// _conn_Connected runs again after an XFR NS redirect; this flag keeps
        /// StepOneConnectedToServer from being reported twice.
        /// </summary>
        private bool alreadySentLoginStep;

        /// <summary>
        /// Totals announced by SYN; CheckForSyncComplete compares them with the received counts
        /// below.
        /// </summary>
        private int totalUsers;

        private int receivedUsers;

        private int totalGroups;

        private int receivedGroups;

        /// <summary>
        /// The user built by the most recent LST line; BprCmd only acts while one exists.
        /// </summary>
        private User lastUserReceived;

        internal CommandProcessor Processor {
            get {
                return _proc;
            }
        }

        public Session ParentSession {
            get {
                return parentSession;
            }
        }

        /// <summary>
        /// Event hooks are attached before any Connect call, and the registry is filled last, after
        /// the processor has been taken from the connection.
        /// </summary>
        public Notification(Session parent) {
            parentSession = parent;
            serverConnection = new ServerConnection(parentSession, ServerConnectionType.NameServer);
            serverConnection.Connected += new ServerConnectionEventHandler(_conn_Connected);
            serverConnection.ConnectionLost += new ServerConnectionErrorHandler(_conn_ConnectionLost);
            serverConnection.Disconnected += new ServerConnectionEventHandler(_conn_Disconnected);
            _proc = serverConnection.CommandProc;
            // Lets code that holds only the processor reach this Notification object.
            _proc.Data = this;
            pngIntervalTimer = new Timer(new TimerCallback(PngTimerCallback), null, Timeout.Infinite, 30000);
            InitProcessorRegistry();
        }

        /// <summary>
        /// Returns only the connection's result; the protocol handshake starts later, in
        /// _conn_Connected.
        /// </summary>
        public bool Connect(string host, int port) {
            return serverConnection.Connect(host, port);
        }

        /// <summary>
        /// Does nothing when not connected; OUT is sent before the socket closes so the server ends
        /// the session itself.
        /// </summary>
        public void Disconnect() {
            if (serverConnection.IsConnected) {
                Logging.WriteString("Sending OUT for notification board");
                serverConnection.SendPacket(Encoding.UTF8.GetBytes("OUT\r\n"));
                Logging.WriteString("Disconnecting notification board");
                serverConnection.Disconnect();
            }
        }

        /// <summary>
        /// Opens the handshake. The loop fills slots 0 to 3 with i = 11, 10, 9, 8, and the last
        /// slot gets CVR0, so the line sent is "VER MSNP11 MSNP10 MSNP9 MSNP8 CVR0".
        /// </summary>
        private void _conn_Connected(ServerConnection conn) {
            string[] versions = new string[5];
            for (int i = 11; i >= 8; i--) {
                versions[11 - i] = string.Format("MSNP{0}", i);
            }
            versions[versions.Length - 1] = "CVR0";
            _proc.SendCommand("VER", "{0}", String.Join(" ", versions));
            if (!alreadySentLoginStep) {
                parentSession.OnLoginProgressUpdated(LoginStep.StepOneConnectedToServer);
                alreadySentLoginStep = true;
            }

            // Set after the VER is queued, so InUse reflects the connection's own state at this
            // point.
            InUse = conn.IsConnected;
        }

        /// <summary>
        /// InUse is cleared before calling _conn_Disconnected, so on this path only
        /// ConnectionFailed is raised, not Disconnected.
        /// </summary>
        private void _conn_ConnectionLost(ServerConnection conn, string error) {
            if (InUse) {
                InUse = false;
            }

            if (ConnectionFailed != null)
                ConnectionFailed(this, error);

            _conn_Disconnected(serverConnection);
        }

        /// <summary>
        /// The InUse check makes repeated disconnect notifications raise the Disconnected event at
        /// most once.
        /// </summary>
        private void _conn_Disconnected(ServerConnection conn) {
            if (InUse) {
                InUse = false;
                if (Disconnected != null)
                    Disconnected(this);
            }
        }

        /// <summary>
        /// When a group id is given, it is cached by passport so that AdcCmd can send a second ADC
        /// placing the new contact in that group once the server has assigned its contact id.
        /// </summary>
        public void AddContact(string passport, string alias, string groupid, UserListType list) {
            if (string.IsNullOrEmpty(groupid) && (list == UserListType.Forward)) {
                groupid = "";
            }

            if (string.IsNullOrEmpty(alias)) {
                alias = passport;
            }

            if (!string.IsNullOrEmpty(groupid)) {
                adcCache[passport] = groupid;
            }

            _proc.SendCommand("ADC", "{0} N={1} F={2}", UserList.GetListNameByType(list), passport, alias);
        }

        public void RemoveContact(string passport, int groupid, UserListType list) {
            if (groupid >= 0) {
                _proc.SendCommand("REM", "{0} {1} {2}", UserList.GetListNameByType(list), passport, groupid);
            } else {
                _proc.SendCommand("REM", "{0} {1}", UserList.GetListNameByType(list), passport);
            }
        }

        /// <summary>
        /// Silently skipped unless connected; the session's own MsnObject is appended as a third
        /// field only when Self has one.
        /// </summary>
        public void SetCurrentStatus(UserStatus status) {
            if (!InUse) {
                return;
            }

            if (parentSession.Self.Object == null) {
                _proc.SendCommand("CHG", "{0} {1}", User.GetStatusNameFromStatus(status), parentSession.GetClientID());
            } else {
                _proc.SendCommand("CHG", "{0} {1} {2}", User.GetStatusNameFromStatus(status), parentSession.GetClientID(), parentSession.Self.Object.ToString());
            }
        }

        /// <summary>
        /// The length header counts UTF-8 bytes of the payload, not characters; an empty message
        /// gives a 53-byte payload, and "hi" gives 55.
        /// </summary>
        public void SetPersonalMessage(string message) {
            string psm = HttpUtility.HtmlEncode(message);
            string mediastring = string.Format(MEDIAFORMAT, CurrentMedia.Office, "", "");
            string payload = string.Format(UUXFORMAT, psm, "");
            // No newline follows the payload, because the byte count in the header already marks
            // where it ends.
            _proc.SendCommandNoNewline("UUX", "{0}\r\n{1}", Encoding.UTF8.GetByteCount(payload), payload);
        }

        /// <summary>
        /// Both the first ping and every later ping are 30 seconds apart.
        /// </summary>
        public void StartKeepaliveTimer() {
            pngIntervalTimer.Change(30000, 30000);
        }

        /// <summary>
        /// Response handlers are keyed by the command sent and the reply code, so a CHG or ADD may
        /// also be answered by ILN lines handled by IlnCmd. Server-command handlers cover
        /// unsolicited lines, error handlers get the numeric code for a sent command, and message
        /// handlers are picked by the content type of MSG payloads.
        /// </summary>
        private void InitProcessorRegistry() {
            CommandRegistrar reg = _proc.Registry;
            // Cleared first so that the registry holds only the entries below.
            reg.Clear();

            reg.RegisterHandlerForServerResponse("CHG", "CHG", null);
            reg.RegisterHandlerForServerResponse("CHG", "ILN", IlnCmd);
            reg.RegisterHandlerForServerResponse("ADD", "ADD", AddCmd);
            reg.RegisterHandlerForServerResponse("ADC", "ADC", AdcCmd);
            reg.RegisterHandlerForServerResponse("ADD", "ILN", IlnCmd);
            reg.RegisterHandlerForServerResponse("REM", "REM", RemCmd);
            reg.RegisterHandlerForServerResponse("USR", "USR", UsrCmd);
            reg.RegisterHandlerForServerResponse("USR", "XFR", XfrCmd);
            reg.RegisterHandlerForServerResponse("SYN", "SYN", SynCmd);
            reg.RegisterHandlerForServerResponse("CVR", "CVR", CvrCmd);
            reg.RegisterHandlerForServerResponse("VER", "VER", VerCmd);
            reg.RegisterHandlerForServerResponse("REA", "REA", ReaCmd);
            reg.RegisterHandlerForServerResponse("PRP", "PRP", null);
            reg.RegisterHandlerForServerResponse("BLP", "BLP", BlpCmd);
            reg.RegisterHandlerForServerResponse("REG", "REG", RegCmd);
            reg.RegisterHandlerForServerResponse("ADG", "ADG", AddGroupCmd);
            reg.RegisterHandlerForServerResponse("RMG", "RMG", RemGroupCmd);
            reg.RegisterHandlerForServerResponse("XFR", "XFR", XfrCmd);
            reg.RegisterHandlerForServerCommand("IPG", IpgCmd);
            reg.RegisterHandlerForServerCommand("MSG", MsgCmd);
            reg.RegisterHandlerForServerCommand("NOT", NotCmd);
            reg.RegisterHandlerForServerCommand("CHL", ChlCmd);
            reg.RegisterHandlerForServerCommand("REM", RemCmd);
            reg.RegisterHandlerForServerCommand("ADD", AddCmd);
            reg.RegisterHandlerForServerCommand("QRY", null);
            reg.RegisterHandlerForServerCommand("QNG", null);
            reg.RegisterHandlerForServerCommand("FLN", FlnCmd);
            reg.RegisterHandlerForServerCommand("NLN", NlnCmd);
            reg.RegisterHandlerForServerCommand("ILN", IlnCmd);
            reg.RegisterHandlerForServerCommand("OUT", OutCmd);
            reg.RegisterHandlerForServerCommand("RNG", RngCmd);
            reg.RegisterHandlerForServerCommand("URL", UrlCmd);
            reg.RegisterHandlerForServerCommand("UBX", UbxCmd);
            reg.RegisterHandlerForServerCommand("GTC", GtcCmd);
            reg.RegisterHandlerForServerCommand("BLP", BlpCmd);
            reg.RegisterHandlerForServerCommand("PRP", PrpCmd);
            reg.RegisterHandlerForServerCommand("LSG", LsgCmd);
            reg.RegisterHandlerForServerCommand("LST", LstCmd);
            reg.RegisterHandlerForServerCommand("BPR", BprCmd);
            reg.RegisterHandlerForServerCommand("SBS", SbsCmd);

            reg.RegisterHandlerForError("ADD", AddError);
            reg.RegisterHandlerForError("ADC", AddError);
            reg.RegisterHandlerForError("REG", RegError);
            reg.RegisterHandlerForError("RMG", RmgError);
            reg.RegisterHandlerForError("USR", UsrError);

            reg.RegisterHandlerForMessage("text/x-msmsgsprofile", ProfileMsg);
            reg.RegisterHandlerForMessage("text/x-msmsgsinitialemailnotification", InitialEmailMsg);
            reg.RegisterHandlerForMessage("text/x-msmsgsemailnotification", EmailMsg);
            reg.RegisterHandlerForMessage("text/x-msmsgssystemmessage", SystemMsg);
        }

        /// <summary>
        /// A CVR reply moves the login on to the first authentication step, naming the account.
        /// </summary>
        private void CvrCmd(CommandProcessor processor, MsnCommand command) {
            processor.SendCommand("USR", "TWN I {0}", parentSession.Username);
        }

        /// <summary>
        /// The USR reply has two forms: OK ends authentication and TWN starts the nexus exchange.
        /// </summary>
        private void UsrCmd(CommandProcessor processor, MsnCommand command) {
            string[] fields;
            string[] pair;
            if (command.Parameters[1] == "OK") {
                // Parameters 2 and 3 of the OK reply become the session's own user; BLP AL and SYN
                // 0 0 then request the full contact list, which starts the LSG/LST counting.
                parentSession.Self = new User(parentSession.Userlist, command.Parameters[2], command.Parameters[3]);
                processor.SendCommand("BLP", "AL");
                processor.SendCommand("SYN", "0 0");
                return;
            }

            if (command.Parameters[1] == "TWN") {
                // Parameter 3 is a comma list of key=value pairs, each stored in the nexus
                // challenge data before the nexus connects.
                fields = command.Parameters[3].Split(',');
                foreach (string field in fields) {
                    pair = field.Split('=');
                    parentSession.Nexus.ChallengeData.Add(pair[0], pair[1]);
                }

                // When the nexus reports success, its ticket is returned in "USR TWN S", which the
                // server answers with USR OK.
                parentSession.Nexus.Authenticated += ((nxs, prms) => {
                    parentSession.OnLoginProgressUpdated(LoginStep.StepFourAuthenticated);
                    _proc.SendCommand("USR", "TWN S {0}", prms);
                });
                Logging.WriteString("Passing control to nexus");
                parentSession.Nexus.Connect(command.Parameters[3]);
            }
        }

        /// <summary>
        /// Parameter 2 is "host:port". NS reuses this processor's connection, so _conn_Connected
        /// runs again and restarts with VER; SB only applies when the transaction's Reference
        /// carries a Switchboard, which gets the auth key from parameter 4.
        /// </summary>
        private void XfrCmd(CommandProcessor processor, MsnCommand command) {
            string[] hostParts = command.Parameters[2].Split(':');
            if (command.Parameters[1] == "NS") {
                processor.Connection.Connect(hostParts[0], int.Parse(hostParts[1]));
            } else if (command.Parameters[1] == "SB") {
                if ((command.Reference != null) && (command.Reference.Data is Switchboard)) {
                    Switchboard sb = command.Reference.Data as Switchboard;
                    sb.AuthKey = command.Parameters[4];
                    sb.ConnectToServer(hostParts[0], int.Parse(hostParts[1]));
                }
            } else {
                Logging.WriteString("Received a XFR for an unknown object: " + command.Parameters[1]);
            }
        }

        /// <summary>
        /// The server echoes the versions it accepts; if MSNP11 is not among them the session gets
        /// an error and the handshake stops here.
        /// </summary>
        private void VerCmd(CommandProcessor processor, MsnCommand command) {
            string supportedProtocol = string.Format("MSNP{0}", 11);
            bool foundVersion = false;
            foreach (string version in command.Parameters) {
                if (version == supportedProtocol) {
                    foundVersion = true;
                    break;
                }
            }

            if (foundVersion == false) {
                parentSession.OnError(MsnErrorCode.ProtocolVersionNotSupported);
                return;
            }

            // Only reached once MSNP11 has been accepted; the username is the last field.
            processor.SendCommand("CVR", "0x0409 winnt 5.1 i386 MSNMSGR 8.0.0812 MSMSGS {0}", parentSession.Username);
        }

        /// <summary>
        /// Scans the reply from index 1 for the N= passport and the C= contact id the server has
        /// assigned.
        /// </summary>
        private void AdcCmd(CommandProcessor processor, MsnCommand command) {
            string passport = "";
            string contactid = "";
            UserListType listType = UserList.GetListTypeByName(command.Parameters[1]);
            for (int i = 1; i < command.Parameters.Count; i++) {
                string rawParam = command.Parameters[i];
                if (rawParam.StartsWith("N=")) {
                    passport = rawParam.Substring(2);
                } else if (rawParam.StartsWith("F=")) {
                    rawParam.Substring(2);
                } else if (rawParam.StartsWith("C=")) {
                    contactid = rawParam.Substring(2);
                }
            }
                // A second ADC is sent only for forward-list replies with a cached group; removing
                // the entry first means a repeated reply does not send it twice.
                if (listType == UserListType.Forward) {
                    if (adcCache.ContainsKey(passport)) {
                        string groupid = adcCache[passport];
                        adcCache.Remove(passport);
                        _proc.SendCommand("ADC", "FL C={0} {1}", contactid, groupid);
                    }
                }
        }

        /// <summary>
        /// Parameter 1 is the list, 3 the passport and 4 the display name.
        /// </summary>
        private void AddCmd(CommandProcessor processor, MsnCommand command) {
            string listName = command.Parameters[1];
            UserListType list = UserList.GetListTypeByName(listName);
            string passport = command.Parameters[3];
            string displayName = command.Parameters[4];
            if (command.Parameters.Count > 5) {
                int.Parse(command.Parameters[5]);
            }

            User user = parentSession.Userlist.FindUserByPassport(passport);
            // A new user goes to the user list on FL or to PendingUsers on RL; new users on any
            // other list are not stored. A known user is only renamed and re-announced.
            if (user == null) {
                user = new User(parentSession.Userlist, passport, displayName);
                switch (list) {
                    case UserListType.Forward: {
                            parentSession.Userlist.Users.Add(user);
                            parentSession.OnUserStatusUpdateReceived(user);
                            break;
                        }
                    case UserListType.Reverse: {
                            parentSession.PendingUsers.Users.Add(user);
                            parentSession.OnUserListAdditionRequest(user);
                            break;
                        }
                }
            }

            else {
                user.DisplayName = displayName;
                parentSession.OnUserStatusUpdateReceived(user);
            }
        }

        /// <summary>
        /// Parameter 2 is the group name and parameter 3 its numeric id; a non-numeric id throws
        /// from int.Parse.
        /// </summary>
        private void AddGroupCmd(CommandProcessor processor, MsnCommand command) {
            string name = command.Parameters[2];
            int id = int.Parse(command.Parameters[3]);
            Group newGroup = new Group(id, name);
            parentSession.Userlist.Groups.Add(newGroup);
        }

        /// <summary>
        /// Parameter 3 carries the confirmed friendly name.
        /// </summary>
        private void ReaCmd(CommandProcessor processor, MsnCommand command) {
            parentSession.SetFriendlyName(command.Parameters[3]);
        }

        /// <summary>
        /// Renames the group only if its id is known; unknown ids are ignored.
        /// </summary>
        private void RegCmd(CommandProcessor processor, MsnCommand command) {
            string id = command.Parameters[2];
            string name = command.Parameters[3];
            Group group = parentSession.Userlist.FindGroupByID(id);
            if (group != null) {
                group.DisplayName = name;
            }
        }

        /// <summary>
        /// Unknown passports are ignored; a known user is re-announced to the session.
        /// </summary>
        private void RemCmd(CommandProcessor processor, MsnCommand command) {
            User user = parentSession.Userlist.FindUserByPassport(command.Parameters[3]);
            UserList.GetListTypeByName(command.Parameters[1]);
            if (user == null) {
                return;
            }

            if (command.Parameters.Count == 5) {
                int.Parse(command.Parameters[4]);
            }

            parentSession.OnUserStatusUpdateReceived(user);
        }

        private void RemGroupCmd(CommandProcessor processor, MsnCommand command) {
            int.Parse(command.Parameters[2]);
        }

        /// <summary>
        /// The last two parameters are the user and group totals; e.g. trailing "12 3" means the
        /// sync ends after 12 LST and 3 LSG lines.
        /// </summary>
        private void SynCmd(CommandProcessor processor, MsnCommand command) {
            totalUsers = int.Parse(command.Parameters[command.Parameters.Count - 2]);
            totalGroups = int.Parse(command.Parameters[command.Parameters.Count - 1]);
            receivedGroups = (receivedUsers = 0);
            // With both totals at zero no LST or LSG lines will follow, so login completes at
            // once.
            if ((totalUsers == 0) && (totalGroups == 0)) {
                parentSession.OnLoginComplete();
                return;
            }

            parentSession.Userlist.IsSyncing = true;
            parentSession.OnLoginProgressUpdated(LoginStep.StepFiveSyncing);
        }

        /// <summary>
        /// Only the OTH and SSD reasons become session errors; any other reason is ignored.
        /// </summary>
        private void OutCmd(CommandProcessor processor, MsnCommand command) {
            if (command.Parameters[0] == "OTH") {
                parentSession.OnError(MsnErrorCode.SignedInElsewhere);
            } else if (command.Parameters[0] == "SSD") {
                parentSession.OnError(MsnErrorCode.ServerShuttingDown);
            }
        }

        /// <summary>
        /// Parameter 0 is the sender; ProcessMessage then routes the message to the handler
        /// registered for its content type.
        /// </summary>
        private void MsgCmd(CommandProcessor processor, MsnCommand command) {
            Message msg = new Message(parentSession, command);
            msg.ParsePayload(command.Payload);
            msg.RemoteUser = command.Parameters[0];
            processor.ProcessMessage(msg);
        }

        /// <summary>
        /// Parameter 1 is the challenge; the 32 in the header matches the 32 hex digits returned by
        /// Create11QryHash.
        /// </summary>
        private void ChlCmd(CommandProcessor processor, MsnCommand command) {
            processor.SendCommandNoNewline("QRY", "{0} 32\r\n{1}", MSNP11PRODUCTID, Create11QryHash(command.Parameters[1]));
        }

        /// <summary>
        /// Unknown passports are ignored.
        /// </summary>
        private void FlnCmd(CommandProcessor processor, MsnCommand command) {
            User user = parentSession.Userlist.FindUserByPassport(command.Parameters[0]);
            if (user == null) {
                return;
            }
            user.Status = UserStatus.Offline;
            parentSession.OnUserStatusUpdateReceived(user);
        }

        /// <summary>
        /// ILN lines carry a transaction id in slot 0, so their fields begin at index 1.
        /// </summary>
        private void IlnCmd(CommandProcessor processor, MsnCommand command) {
            DoUserUpdate(command, 1);
        }

        /// <summary>
        /// NLN is unsolicited and has no transaction id, so its fields begin at index 0.
        /// </summary>
        private void NlnCmd(CommandProcessor processor, MsnCommand command) {
            DoUserUpdate(command, 0);
        }

        private void IpgCmd(CommandProcessor processor, MsnCommand command) { }

        private void NotCmd(CommandProcessor processor, MsnCommand command) { }

        /// <summary>
        /// A switchboard invitation: parameter 0 is the session id, 1 is "host:port", 3 the auth
        /// key and 4 the inviting user.
        /// </summary>
        private void RngCmd(CommandProcessor processor, MsnCommand command) {
            int port = 0;
            string[] hostParts = command.Parameters[1].Split(':');
            Switchboard newSB = new Switchboard(parentSession, SwitchboardType.Conversation);
            newSB.SubType = SwitchboardSubType.InstantMessage;
            newSB.HasBeenInvited = true;
            newSB.SessionID = command.Parameters[0];
            newSB.AuthKey = command.Parameters[3];
            newSB.IMUser = command.Parameters[4];
            // Over HTTP the port in the invitation is replaced by 80.
            if (parentSession.UseHTTP) {
                port = 80;
            } else {
                port = int.Parse(hostParts[1]);
            }
            newSB.ConnectToServer(hostParts[0], port);
        }

        private void UrlCmd(CommandProcessor processor, MsnCommand command) { }

        /// <summary>
        /// The PSM is cut out with plain string searches for its tags and HTML-decoded; a missing
        /// closing tag leaves it empty.
        /// </summary>
        private void UbxCmd(CommandProcessor processor, MsnCommand command) {
            string psm = "";
            string raw = Encoding.UTF8.GetString(command.Payload);
            int bottom;
            int top = raw.IndexOf("<PSM>");
            if (top != -1) {
                top = top + "<PSM>".Length;
                bottom = raw.IndexOf("</PSM>", top);
                if (bottom != -1) {
                    psm = HttpUtility.HtmlDecode(raw.Substring(top, bottom - top));
                }
            }

            top = raw.IndexOf("<CurrentMedia>");
            if (top != -1) {
                top = top + "<CurrentMedia>".Length;
                bottom = raw.IndexOf("</CurrentMedia>", top);
                if (bottom != -1) {
                    raw.Substring(top, bottom - top);
                }
            }

            User user = parentSession.Userlist.FindUserByPassport(command.Parameters[0]);
            // No event is raised for unknown passports or for an empty personal message.
            if (user != null && !string.IsNullOrEmpty(psm)) {
                parentSession.OnPersonalMessageReceived(user, psm);
            }
        }

        private void GtcCmd(CommandProcessor processor, MsnCommand command) { }

        private void BlpCmd(CommandProcessor processor, MsnCommand command) {
            UserListType newList = UserList.GetListTypeByName(command.Parameters[command.Parameters.Count - 1]);
            if (newList == UserListType.Allow) {
                return;
            }
        }

        private void PrpCmd(CommandProcessor processor, MsnCommand command) {
            switch (command.Parameters[0]) {
                case "PHH":
                case "PHW":
                case "PHM":
                case "MOB":
                case "MBE":
                case "WWE":
                    break;
            }
        }

        private void BprCmd(CommandProcessor processor, MsnCommand command) {
            if (lastUserReceived != null) {
                switch (command.Parameters[0]) {
                    case "PHH":
                    case "PHW":
                    case "PHM":
                    case "MOB":
                    case "MBE":
                    case "WWE":
                        break;
                }
            }
        }

        private void SbsCmd(CommandProcessor processor, MsnCommand command) { }

        /// <summary>
        /// Parameter 0 is the group name and parameter 1 its GUID; a malformed GUID throws from the
        /// Guid constructor before the group is counted.
        /// </summary>
        private void LsgCmd(CommandProcessor processor, MsnCommand command) {
            Group newGroup = new Group(new Guid(command.Parameters[1]), command.Parameters[0]);
            parentSession.OnGroupItemReceived(newGroup);
            IncrementGroupCount();
            CheckForSyncComplete();
        }

        private void LstCmd(CommandProcessor processor, MsnCommand command) {
            string passport = "";
            string displayName = "";
            UserListType lists = UserListType.None;
            int intval = 0;
            string[] groupField = null;
            User user;

            foreach (string prms in command.Parameters) {
                if (prms.StartsWith("N=")) {
                    passport = prms.Substring(2);
                    continue;
                } else if (prms.StartsWith("F=")) {
                    displayName = prms.Substring(2);
                    continue;
                } else if (prms.StartsWith("C=")) {
                    prms.Substring(2);
                    continue;
                }

                if (lists == UserListType.None) {
                    if (int.TryParse(prms, out intval)) {
                        lists = (UserListType)intval;
                    }
                } else {
                    groupField = command.Parameters[command.Parameters.Count - 1].Split(',');
                }
            }

            // A fresh User is built for every line; no lookup of an existing user is made.
            user = new User(parentSession.Userlist, passport, displayName);
            // Forward-list users get their groups resolved by GUID, skipping any GUID not yet
            // received through LSG; otherwise a reverse-list entry becomes an addition request.
            if ((lists & UserListType.Forward) != 0) {
                if (groupField != null) {
                    foreach (string group in groupField) {
                        Group pGroup = parentSession.Userlist.FindGroupByGuid(new Guid(group));
                        if (pGroup != null) {
                            user.Groups.Add(pGroup);
                        }
                    }
                }

                parentSession.OnUserItemReceived(user);
            }
            else if ((lists & UserListType.Reverse) != 0) {
                parentSession.OnUserListAdditionRequest(user);
            }

            // Every LST line counts toward the sync total, whichever list it is on.
            lastUserReceived = user;
            IncrementUserCount();
            CheckForSyncComplete();
        }
        #region Message Handlers
        /// <summary>
        /// Only profiles from the reserved sender name are accepted. TryParse leaves port and login
        /// time at 0 when the attribute is missing or not numeric.
        /// </summary>
        private void ProfileMsg(CommandProcessor processor, Message msg) {
            if (!msg.RemoteUser.Equals("Hotmail", StringComparison.InvariantCultureIgnoreCase)) {
                return;
            }

            int port = 0;
            long loginTime = 0L;
            parentSession.PassportInfo.Kv = msg.Attributes("kv");
            parentSession.PassportInfo.Sid = msg.Attributes("sid");
            parentSession.PassportInfo.Auth = msg.Attributes("MSPAuth");
            parentSession.PassportInfo.ClientIP = msg.Attributes("ClientIP");
            int.TryParse(msg.Attributes("ClientPort"), out port);
            long.TryParse(msg.Attributes("LoginTime"), out loginTime);
            parentSession.PassportInfo.ClientPort = port;
            parentSession.PassportInfo.Sl = loginTime;
        }

        /// <summary>
        /// Until a Redirecter is known, a URL INBOX transaction is sent with this MSG as its
        /// triggering command; the unread counts, 0 when absent, are reported only once Redirecter
        /// is set.
        /// </summary>
        private void InitialEmailMsg(CommandProcessor processor, Message msg) {
            if (!msg.RemoteUser.Equals("Hotmail", StringComparison.InvariantCultureIgnoreCase)) {
                return;
            }

            Transaction trans;
            if (string.IsNullOrEmpty(parentSession.PassportInfo.Redirecter)) {
                trans = new Transaction(processor, "URL", "{0}", "INBOX");
                trans.SetTriggeringCommand(msg.Command);
                processor.SendTransaction(trans);
            } else {
                int inUnread = 0;
                int folderUnread = 0;
                int.TryParse(msg.Attributes("Inbox-Unread"), out inUnread);
                int.TryParse(msg.Attributes("Folders-Unread"), out folderUnread);
                parentSession.OnInitialEmailNotificationReceived(inUnread, folderUnread);
            }
        }

        /// <summary>
        /// Follows the same Redirecter rule as InitialEmailMsg; once it is set, the From and
        /// Subject attributes are passed to the session.
        /// </summary>
        private void EmailMsg(CommandProcessor processor, Message msg) {
            if (!msg.RemoteUser.Equals("Hotmail", StringComparison.InvariantCultureIgnoreCase)) {
                return;
            }

            Transaction trans;
            string user;
            string subject;
            if (string.IsNullOrEmpty(parentSession.PassportInfo.Redirecter)) {
                trans = new Transaction(processor, "URL", "{0}", "INBOX");
                trans.SetTriggeringCommand(msg.Command);
                processor.SendTransaction(trans);
            } else {
                user = msg.Attributes("From");
                subject = msg.Attributes("Subject");
                parentSession.OnEmailNotificationReceived(user, subject);
            }
        }

        private void SystemMsg(CommandProcessor processor, Message msg) {
            msg.RemoteUser.Equals("Hotmail", StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion
        #region Error Handlers
        /// <summary>
        /// Error 911 maps to AuthenticationFailed; every other code is reported as
        /// ServerUnavailable.
        /// </summary>
        private void UsrError(CommandProcessor processor, Transaction trans, int error) {
            MsnErrorCode errorCode = MsnErrorCode.ServerUnavailable;
            switch (error) {
                case 911: {
                        errorCode = MsnErrorCode.AuthenticationFailed;
                        break;
                    }
            }

            parentSession.OnError(errorCode);
        }

        private void AddError(CommandProcessor processor, Transaction trans, int error) {
            UserListType lType;
            string passport = "";
            string reason = "";
            string[] prms = trans.Parameters.Split(' ');
            lType = UserList.GetListTypeByName(prms[0]);
            passport = prms[1].StartsWith("N=") ? prms[1].Substring(2) : prms[1];
            switch (lType) {
                case UserListType.Forward: {
                        if (error == 210) {
                            reason = " because it is full";
                        }

                        break;
                    }
            }

            if (reason == "") {
                switch (error) {
                    case 208: {
                            reason = string.Format(" because {0} is not a valid Passport account", passport);
                            break;
                        }
                    case 500: {
                            reason = " because the service is temporarily unavailable";
                            break;
                        }
                    default: {
                            reason = " because an unknown error occured";
                            break;
                        }
                }
            }

            Logging.WriteString(string.Format("Could not add {0} to the {1} list{2}", passport, prms[0], reason));
        }

        private void RegError(CommandProcessor processor, Transaction trans, int error) {
            int.Parse(trans.Parameters.Split(' ')[0]);
        }

        private void RmgError(CommandProcessor processor, Transaction trans, int error) {
            int.Parse(trans.Parameters.Split(' ')[0]);
        }
        #endregion

        /// <summary>
        /// Builds the QRY answer: MD5 of the challenge plus the key gives two 64-bit halves and
        /// four 32-bit words masked to 31 bits, which are mixed with the challenge plus product id
        /// and then XORed into the halves.
        /// </summary>
        private static string Create11QryHash(string arg) {
            byte[] chl = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(arg + MSNP11CHALLENGE));
            string chlProd = arg + MSNP11PRODUCTID;
            // Pads with '0' to a multiple of 8 bytes, so prodInts has an even count and prodInts[i
            // + 1] always exists; length 30 gets 2 zeros and length 32 gets none.
            string filler = new string('0', (8 - (chlProd.Length % 8)) % 8);
            byte[] prodString = Encoding.ASCII.GetBytes(chlProd + filler);
            uint[] md5Ints = new uint[chl.Length / 4];
            for (int i = 0; i < md5Ints.Length; i++) {
                // BitConverter reads these in the platform's byte order.
                md5Ints[i] = BitConverter.ToUInt32(chl, i * 4);
            }

            ulong chlPart1 = BitConverter.ToUInt64(chl, 0);
            ulong chlPart2 = BitConverter.ToUInt64(chl, 8);

            // Step 3
            for (int i = 0; i < md5Ints.Length; i++) {
                md5Ints[i] &= 0x7FFFFFFF;
            }

            uint[] prodInts = new uint[prodString.Length / 4];
            for (int i = 0; i < prodInts.Length; i++) {
                prodInts[i] = BitConverter.ToUInt32(prodString, i * 4);
            }

            // Step 4
            ulong high = 0;
            ulong low = 0;
            for (int i = 0; i < prodInts.Length; i += 2) {
                // Step 4.1
                ulong temp = prodInts[i];
                // The multiplier is below 2^28 and temp below 2^32, so the product fits in a ulong
                // before the modulus.
                temp = (0x0E79A9C1 * temp) % 0x7FFFFFFF;
                temp += high;
                // The word is below 2^31 and temp below 2^32, so this product also stays under
                // 2^64.
                temp = (md5Ints[0] * temp + md5Ints[1]) % 0x7FFFFFFF;
                // Step 4.2
                high = prodInts[i + 1];
                high = (high + temp) % 0x7FFFFFFF;
                high = (md5Ints[2] * high + md5Ints[3]);
                high %= 0x7FFFFFFF;
                // low accumulates unreduced; each term is below 2^32, so a few iterations cannot
                // overflow.
                low += high + temp;
            }

            high = (high + md5Ints[1]) % 0x7FFFFFFF;
            low = (low + md5Ints[3]) % 0x7FFFFFFF;
            // Step 6
            ulong key = (low << 32) + high;
            SwapUlongParts(ref chlPart1);
            SwapUlongParts(ref chlPart2);
            SwapUlongParts(ref key);
            // Each XOR result is printed as exactly 16 lowercase hex digits, 32 characters in all.
            return string.Format("{0:x16}{1:x16}", chlPart1 ^ key, chlPart2 ^ key);
        }

        /// <summary>
        /// Reverses the byte order of the value in place; pass i swaps byte i from the top with
        /// byte i from the bottom, so 0x0102030405060708 becomes 0x0807060504030201.
        /// </summary>
        private static void SwapUlongParts(ref ulong value) {
            ulong mask = 0xFF00000000000000;
            ulong mask2 = 0xFF;
            for (int i = 0; i < 4; i++) {
                byte part1 = (byte)((value & mask) >> ((7 - i) * 8));
                byte part2 = (byte)((value & mask2) >> (i * 8));
                value = ((ulong)part2 << ((7 - i) * 8)) + (~mask & value);
                value = ((ulong)part1 << (i * 8)) + ((~mask2) & value);
                mask >>= 8;
                mask2 <<= 8;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 30 seconds once started, and skips the ping while
        /// disconnected.
        /// </summary>
        private void PngTimerCallback(object state) {
            if (_proc.Connection.IsConnected) {
                _proc.SendCommand("PNG", "", null);
            }
        }

        /// <summary>
        /// Starting at offset, the fields are status, passport, friendly name, capability number
        /// and an optional MsnObject. A capability field that is not numeric throws from
        /// long.Parse.
        /// </summary>
        private void DoUserUpdate(MsnCommand command, int offset) {
            User user = null;
            MsnObject obj = null;
            string statusName = command.Parameters[offset];
            string passport = command.Parameters[offset + 1];
            string friendlyName = command.Parameters[offset + 2];
            long capabilities = long.Parse(command.Parameters[offset + 3]);
            if (command.Parameters.Count > offset + 4) {
                // A malformed MsnObject is swallowed and obj stays null, so the user's earlier
                // object is replaced by null.
                try {
                    obj = new MsnObject(command.Parameters[offset + 4]);
                } catch {
                }
            }

            user = parentSession.Userlist.FindUserByPassport(passport);
            // Only users already in the list are updated; IsMobile comes from the MsnMobile
            // capability bit.
            if (user != null) {
                user.DisplayName = friendlyName;
                user.Object = obj;
                user.IsMobile = ((capabilities & (long)ClientCapabilities.MsnMobile) != 0L);
                user.Status = User.GetStatusFromName(statusName);
                parentSession.OnUserStatusUpdateReceived(user);
            }
        }

        /// <summary>
        /// Counter increments and the completion check share the same lock, so a count is never
        /// read half-updated.
        /// </summary>
        private void IncrementGroupCount() {
            lock (this) {
                receivedGroups++;
            }
        }

        private void IncrementUserCount() {
            lock (this) {
                receivedUsers++;
            }
        }

        /// <summary>
        /// Login completes when both received counts equal the SYN totals.
        /// </summary>
        private void CheckForSyncComplete() {
            lock (this) {
                if (receivedUsers == totalUsers && receivedGroups == totalGroups) {
                    parentSession.OnLoginComplete();
                }
            }
        }
    }
}
