/*
 * Handles P2P messages received on a switchboard, acting only on signalling messages whose
 * SessionID and Flags are zero. Chunks longer than one message are joined in a static table keyed
 * by sender and MsgID until the last one arrives. The joined MSNSLP text is split into header
 * fields: a BYE drops the stored info for its SessionID, and an INVITE stores a P2PInfo under that
 * SessionID. A file-transfer INVITE from a user on the switchboard also has its Context decoded
 * for file size and name and is raised on the session. The two static tables are shared by all
 * switchboards, and every access to them is under a lock.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace renvevio.MsnLib.Utility
{
    /// <summary>
    /// Handles an application/x-msnmsgrp2p message received on a switchboard: reads MSNSLP invitations
    /// </summary>
    public class P2PMessage
    {
        /// <summary>
        /// EUF-GUID value that marks an INVITE as a file transfer; it is compared
        /// case-insensitively.
        /// </summary>
        private const string FILETRANSFEREUFGUID = "{5D3E02AB-6190-11D3-BBBB-00C04F795683}";
        private const ulong MAXMESSAGESIZE = 1048576; // far above any MSNSLP request; larger ones are not joined
        private static readonly Dictionary<string, P2PInfo> _sessions = new Dictionary<string, P2PInfo>();
        /// <summary>
        /// Partial messages, keyed as "remoteuser msgid", each sized to the message's TotalSize.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _chunks = new Dictionary<string, byte[]>();

        private readonly Switchboard _switchboard;
        private readonly Message _message;

        public P2PMessage(Switchboard switchboard, Message message)
        {
            _switchboard = switchboard;
            _message = message;
        }

        /// <summary>
        /// Reads the MSNSLP request carried by the message; a file transfer INVITE is announced to the session
        /// </summary>
        public void ProcessMessage()
        {
            if (_message.Header.SessionID != 0 || _message.Header.Flags != 0)
                return; // data and acknowledgements of a running session are not handled
            byte[] data = _message.Body;
            P2PHeader header = _message.Header;
            // A body shorter than TotalSize is only one chunk of the message.
            if (header.TotalSize > (ulong)data.Length)
            {
                // one chunk of a longer message: joined by offset until the last one is here
                string key = _message.RemoteUser + " " + header.MsgID;
                lock (_chunks)
                {
                    byte[] whole;
                    if (!_chunks.TryGetValue(key, out whole))
                    {
                        // An oversized first chunk gets no buffer, so its later chunks fail this
                        // same check and are dropped as well.
                        if (header.TotalSize > MAXMESSAGESIZE)
                            return;
                        // a peer sends one message at a time: an unfinished one of its own is given up
                        foreach (string other in new List<string>(_chunks.Keys))
                            if (other.StartsWith(_message.RemoteUser + " "))
                                _chunks.Remove(other);
                        _chunks[key] = whole = new byte[header.TotalSize];
                    }
                    // A chunk that would run past the buffer discards the whole message.
                    if (header.Offset + (ulong)data.Length > (ulong)whole.Length)
                    {
                        _chunks.Remove(key);
                        return;
                    }
                    Array.Copy(data, 0, whole, (long)header.Offset, data.Length);
                    // The message counts as complete as soon as a chunk reaches the end: with
                    // TotalSize 2000, a chunk at offset 1200 with 800 bytes finishes it.
                    if (header.Offset + (ulong)data.Length < header.TotalSize)
                        return;
                    _chunks.Remove(key);
                    data = whole;
                }
            }
            // Field names match case-insensitively, a repeated name keeps its last value, and
            // trailing NUL bytes are trimmed from the values.
            string slp = Encoding.UTF8.GetString(data);
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in slp.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon != -1)
                    fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim().TrimEnd('\0');
            }
            // Both BYE and INVITE need a SessionID; anything without one is ignored.
            if (!fields.ContainsKey("SessionID"))
                return;
            string sid = fields["SessionID"];
            if (slp.StartsWith("BYE"))
            {
                RemoveInfoBySID(sid);
                return;
            }
            // Requests other than INVITE, and INVITEs lacking From or Context, stop here.
            if (!slp.StartsWith("INVITE") || !fields.ContainsKey("From") || !fields.ContainsKey("Context"))
                return;

            P2PInfo info = new P2PInfo();
            // "<msnmsgr:name>" becomes "name".
            info.Destination = fields["From"].Replace("<msnmsgr:", "").TrimEnd('>');
            info.CallID = fields.ContainsKey("Call-ID") ? fields["Call-ID"].Trim('{', '}') : "";
            string via = fields.ContainsKey("Via") ? fields["Via"] : "";
            // Eight is the length of "branch={", so ";branch={ABC}" gives "ABC".
            int branch = via.IndexOf("branch={");
            info.BranchID = branch == -1 ? "" : via.Substring(branch + 8).TrimEnd('}');
            // Info is stored for every valid INVITE, before the file-transfer check, so
            // GetInfoBySID can find it whatever the invitation is for.
            lock (_sessions)
                _sessions[sid] = info;

            // Without a switchboard user for the sender, or with another EUF-GUID, the invitation
            // is not announced.
            User user = _switchboard.GetSwitchboardUser(info.Destination);
            if (user == null || !fields.ContainsKey("EUF-GUID") || !fields["EUF-GUID"].Equals(FILETRANSFEREUFGUID, StringComparison.OrdinalIgnoreCase))
                return;
            // Context: 4 bytes length, 4 bytes version, 8 bytes file size, 4 bytes type, then the file name in UTF-16
            byte[] context;
            try
            {
                context = Convert.FromBase64String(fields["Context"]);
            }
            catch (FormatException)
            {
                return;
            }
            // Fewer than 20 bytes leaves no room for the size field and the fixed fields before
            // the name.
            if (context.Length < 20)
                return;
            // Index 8 skips the length and version fields, so the size is read from bytes 8 to 15.
            int index = 8;
            ulong size = Marshal.ByteArrayToUint64(context, ref index);
            // The name is read as at most 520 bytes (260 UTF-16 characters) from byte 20 and cut
            // at the first NUL.
            string filename = Encoding.Unicode.GetString(context, 20, Math.Min(520, context.Length - 20)).Split('\0')[0];
            _switchboard.ParentSession.OnFileTransferInvitationReceived(user, filename, (long)size, sid);
        }

        /// <summary>
        /// Returns null for a SessionID that has no stored invitation or was removed by a BYE.
        /// </summary>
        public static P2PInfo GetInfoBySID(string sid)
        {
            P2PInfo info;
            lock (_sessions)
                return _sessions.TryGetValue(sid, out info) ? info : null;
        }

        public static void RemoveInfoBySID(string sid)
        {
            lock (_sessions)
                _sessions.Remove(sid);
        }
    }
}
