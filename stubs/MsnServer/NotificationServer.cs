// Stand-in for the retired MSN service: the notification server. Sign-in with the ticket the login server
// issued, the contact list and groups, presence and personal messages passed to the users who list each other,
// list changes (kept in memory), switchboard requests and the invitations to them, and the challenge (CHL/QRY).
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace MsnServer
{
    class NotificationServer
    {
        static readonly Dictionary<string, NotificationServer> Online = new Dictionary<string, NotificationServer>();
        // the product ids the server knows and their keys: MsnLib's
        static readonly Dictionary<string, string> ProductKeys = new Dictionary<string, string> { { "<product-id>", "<product-key>" } };

        private Conn _conn;
        private Account _acc;
        private string _pending;
        private string _status;
        private string _caps;
        private string _obj;
        private byte[] _psm;
        private string _chl;

        public static void Run(TcpClient client)
        {
            var ns = new NotificationServer { _conn = new Conn(client.GetStream()) };
            try { ns.Loop(); }
            finally { ns.SignOut(); }
        }

        private bool Visible
        {
            get { return _status != null && _status != "HDN"; }
        }

        private string Presence
        {
            get { return _status + " " + _acc.Passport + " " + Program.Enc(_acc.Friendly) + " " + _caps + _obj; }
        }

        private void Loop()
        {
            string line;
            while ((line = _conn.ReadLine()) != null)
            {
                Console.WriteLine("NS< " + line);
                string[] p = line.Split(' ');
                string t = p.Length > 1 ? p[1] : "0";
                byte[] payload = p[0] == "UUX" || p[0] == "QRY" ? _conn.ReadBytes(int.Parse(p[p.Length - 1])) : null;
                lock (Program.Sync)
                    switch (p[0])
                    {
                        // Always answers MSNP11 with CVR0, whatever versions the request lists,
                        // unlike the real notification server, which chose from the versions the
                        // client offered.
                        case "VER": _conn.Send("VER " + t + " MSNP11 CVR0"); break;
                        case "CVR": _conn.Send("CVR " + t + " 8.0.0812 8.0.0812 8.0.0812 http://localhost/ http://localhost/"); break;
                        case "USR":
                            if (!Usr(p))
                                return;
                            break;
                        case "BLP": _conn.Send(line); break;
                        case "SYN": Syn(t); break;
                        case "CHG": Chg(p, line); break;
                        case "UUX":
                            _psm = payload;
                            _conn.Send("UUX " + t + " 0");
                            if (Visible)
                                ToWatchers("UBX " + _acc.Passport + " " + _psm.Length, _psm);
                            break;
                        case "ADC": Adc(p); break;
                        case "REM": Rem(p); break;
                        case "XFR":
                            string key = Program.NewKey();
                            SwitchboardServer.Keys[key] = _acc.Passport;
                            _conn.Send("XFR " + t + " SB " + Program.Host + ":" + Program.SbPort + " CKI " + key);
                            break;
                        case "PNG": _conn.Send("QNG 50"); break;
                        case "QRY":
                            string productKey;
                            if (p.Length < 3 || !ProductKeys.TryGetValue(p[2], out productKey)
                                || Encoding.ASCII.GetString(payload) != QryHash(_chl, p[2], productKey))
                            {
                                _conn.Send("540 " + t);
                                return;
                            }
                            _conn.Send("QRY " + t);
                            break;
                        case "OUT": return;
                        default: _conn.Send("200 " + t); break;
                    }
            }
        }

        private bool Usr(string[] p)
        {
            if (p[3] == "I")
            {
                _pending = p[4];
                _conn.Send("USR " + p[1] + " TWN S lc=1033,id=507,tw=40,fs=1,ru=http://localhost/,ct="
                    + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ",kpp=1,kv=7,ver=2.1.0173.1,tpf=" + Program.NewKey());
                return true;
            }
            string owner;
            if (!Program.Tickets.TryGetValue(p[4], out owner) || owner != _pending)
            {
                _conn.Send("911 " + p[1]);
                return false;
            }
            Program.Tickets.Remove(p[4]);
            NotificationServer old;
            if (Online.TryGetValue(owner, out old))
            {
                old._conn.Send("OUT OTH");
                old._conn.Close();
            }
            Online[owner] = this;
            _acc = Program.Accounts[owner];
            _conn.Send("USR " + p[1] + " OK " + owner + " " + Program.Enc(_acc.Friendly) + " 1 0");
            return true;
        }

        private void Syn(string t)
        {
            _conn.Send("SYN " + t + " 1 1 " + _acc.Contacts.Count + " " + _acc.Groups.Count);
            foreach (var g in _acc.Groups)
                _conn.Send("LSG " + Program.Enc(g.Key) + " " + g.Value);
            foreach (var pair in _acc.Contacts)
            {
                Account other;
                Program.Accounts.TryGetValue(pair.Key, out other);
                string lst = "LST N=" + pair.Key + " F=" + Program.Enc(other != null ? other.Friendly : pair.Key)
                    + " C=" + pair.Value.Guid + " " + pair.Value.Lists;
                _conn.Send(pair.Value.Groups.Count > 0 ? lst + " " + string.Join(",", pair.Value.Groups) : lst);
            }
            lock (Program.Rnd)
                _chl = Program.Rnd.Next(100000000, 999999999).ToString() + Program.Rnd.Next(100000000, 999999999);
            _conn.Send("CHL 0 " + _chl);
        }

        /// <summary>The MSNP11 answer to a challenge: the MD5 of challenge and product key, its four 32-bit parts each
        /// masked with 0x7FFFFFFF, keys a hash of challenge and product id (padded with '0' to a multiple of 8 bytes)
        /// whose two halves, reduced modulo 0x7FFFFFFF, are XORed into the MD5; as hex, little-endian parts.</summary>
        static string QryHash(string chl, string productId, string productKey)
        {
            byte[] md5 = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(chl + productKey));
            ulong[] h = new ulong[4];
            for (int i = 0; i < 4; i++)
                h[i] = BitConverter.ToUInt32(md5, i * 4) & 0x7FFFFFFFu;
            string s = chl + productId;
            byte[] b = Encoding.ASCII.GetBytes(s.PadRight((s.Length + 7) / 8 * 8, '0'));
            ulong high = 0, low = 0;
            for (int i = 0; i < b.Length; i += 8)
            {
                ulong temp = (0x0E79A9C1UL * BitConverter.ToUInt32(b, i)) % 0x7FFFFFFF;
                temp = (h[0] * (temp + high) + h[1]) % 0x7FFFFFFF;
                high = (h[2] * ((BitConverter.ToUInt32(b, i + 4) + temp) % 0x7FFFFFFF) + h[3]) % 0x7FFFFFFF;
                low += high + temp;
            }
            high = (high + h[1]) % 0x7FFFFFFF;
            low = (low + h[3]) % 0x7FFFFFFF;
            var answer = new StringBuilder();
            for (int i = 0; i < 4; i++)
                foreach (byte x in BitConverter.GetBytes(BitConverter.ToUInt32(md5, i * 4) ^ (uint)(i % 2 == 0 ? high : low)))
                    answer.Append(x.ToString("x2"));
            return answer.ToString();
        }

        private void Chg(string[] p, string line)
        {
            bool first = _status == null, was = Visible;
            _status = p[2];
            _caps = p[3];
            _obj = p.Length > 4 ? " " + p[4] : "";
            _conn.Send(line);
            if (first)
                foreach (string passport in _acc.Contacts.Keys)
                    Show("ILN " + p[1] + " ", passport);
            if (Visible || was)
                ToWatchers(Visible ? "NLN " + Presence : "FLN " + _acc.Passport, null);
            if (Visible && !was && _psm != null)
                ToWatchers("UBX " + _acc.Passport + " " + _psm.Length, _psm);
        }

        /// <summary>Sends the presence (and personal message) of a contact on this user's forward list, when it shows.</summary>
        private void Show(string head, string passport)
        {
            NotificationServer o;
            if (!_acc.Has(passport, 1) || !Online.TryGetValue(passport, out o) || !o.Visible || o._acc.Has(_acc.Passport, 4))
                return;
            _conn.Send(head + o.Presence);
            if (o._psm != null)
                _conn.Send("UBX " + passport + " " + o._psm.Length, o._psm);
        }

        /// <summary>Sends to the signed-in users who have this user on their forward list and are not blocked by it.</summary>
        private void ToWatchers(string line, byte[] payload)
        {
            foreach (NotificationServer o in Online.Values)
                if (o != this && o._acc.Has(_acc.Passport, 1) && !_acc.Has(o._acc.Passport, 4))
                    o._conn.Send(line, payload);
        }

        /// <summary>After a block or unblock, the other user sees this one go or come back.</summary>
        private void BlockChanged(string passport, bool blocked)
        {
            NotificationServer o;
            if (Visible && Online.TryGetValue(passport, out o) && o._acc.Has(_acc.Passport, 1))
                o._conn.Send(blocked ? "FLN " + _acc.Passport : "NLN " + Presence);
        }

        private void Adc(string[] p)
        {
            int list = Program.ListBit(p[2]);
            if (list == 1 && p[3].StartsWith("C=") && p.Length > 4)
            {
                // a contact of the forward list put into one of the user's groups
                foreach (Contact entry in _acc.Contacts.Values)
                    if ("C=" + entry.Guid == p[3] && _acc.Groups.Exists(g => g.Value.ToString() == p[4]))
                    {
                        entry.Groups.Add(new Guid(p[4]));
                        _conn.Send(string.Join(" ", p));
                        return;
                    }
                _conn.Send("224 " + p[1]);
                return;
            }
            string who = p[3].Substring(2);
            Account other;
            if (!Program.Accounts.TryGetValue(who, out other))
            {
                _conn.Send("208 " + p[1]);
                return;
            }
            if (_acc.Has(who, list))
            {
                _conn.Send("215 " + p[1]);
                return;
            }
            Contact c = _acc.Entry(who);
            c.Lists |= list;
            if (list != 1)
            {
                _conn.Send("ADC " + p[1] + " " + p[2] + " N=" + who);
                if (list == 4)
                    BlockChanged(who, true);
                return;
            }
            other.Entry(_acc.Passport).Lists |= 8;
            _conn.Send("ADC " + p[1] + " FL N=" + who + " F=" + Program.Enc(other.Friendly) + " C=" + c.Guid);
            Show("NLN ", who);
            NotificationServer o;
            if (Online.TryGetValue(who, out o))
                o._conn.Send("ADD 0 RL 1 " + _acc.Passport + " " + Program.Enc(_acc.Friendly));
        }

        private void Rem(string[] p)
        {
            int list = Program.ListBit(p[2]);
            string who = p[3];
            foreach (var pair in _acc.Contacts)
                if (pair.Value.Guid.ToString() == p[3])
                    who = pair.Key;
            Contact c;
            if (!_acc.Contacts.TryGetValue(who, out c) || (c.Lists & list) == 0)
            {
                _conn.Send("216 " + p[1]);
                return;
            }
            if (list == 1 && p.Length > 4)
                c.Groups.RemoveAll(g => g.ToString() == p[4]);
            else
            {
                c.Lists &= ~list;
                if (c.Lists == 0)
                    _acc.Contacts.Remove(who);
                Account other;
                if (list == 1 && Program.Accounts.TryGetValue(who, out other))
                    other.Entry(_acc.Passport).Lists &= ~8;
                if (list == 4)
                    BlockChanged(who, false);
            }
            _conn.Send("REM " + p[1] + " " + p[2] + " 1 " + who + (p.Length > 4 ? " " + p[4] : ""));
        }

        /// <summary>Invites a signed-in, visible user who does not block the caller to a switchboard session.</summary>
        public static bool Ring(string passport, Account from, int sid, string key)
        {
            NotificationServer o;
            if (!Online.TryGetValue(passport, out o) || !o.Visible || o._acc.Has(from.Passport, 4))
                return false;
            o._conn.Send("RNG " + sid + " " + Program.Host + ":" + Program.SbPort + " CKI " + key + " " + from.Passport + " " + Program.Enc(from.Friendly));
            return true;
        }

        private void SignOut()
        {
            lock (Program.Sync)
            {
                NotificationServer cur;
                if (_acc != null && Online.TryGetValue(_acc.Passport, out cur) && cur == this)
                {
                    Online.Remove(_acc.Passport);
                    if (Visible)
                        ToWatchers("FLN " + _acc.Passport, null);
                }
            }
            _conn.Close();
        }
    }
}
