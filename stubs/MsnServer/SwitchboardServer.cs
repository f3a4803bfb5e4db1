// Stand-in for the retired MSN service: the switchboard. Sessions opened with the key of an XFR, users invited
// through their notification connection (RNG), messages relayed to the other participants with ACK/NAK.
using System.Collections.Generic;
using System.Net.Sockets;

namespace MsnServer
{
    class SwitchboardServer
    {
        /// <summary>Keys handed out by XFR SB: key, passport.</summary>
        public static readonly Dictionary<string, string> Keys = new Dictionary<string, string>();
        static readonly Dictionary<int, SbSession> Sessions = new Dictionary<int, SbSession>();
        static int _nextSid = 10000000; // never mistaken for a trid of the client

        private class SbSession
        {
            public int Id;
            public readonly List<SwitchboardServer> Members = new List<SwitchboardServer>();
            public readonly Dictionary<string, string> Invited = new Dictionary<string, string>();
        }

        private Conn _conn;
        private Account _acc;
        private SbSession _sess;

        public static void Run(TcpClient client)
        {
            var sb = new SwitchboardServer { _conn = new Conn(client.GetStream()) };
            try { sb.Loop(); }
            finally { sb.Leave(); }
        }

        private void Loop()
        {
            string line, who;
            SbSession s;
            while ((line = _conn.ReadLine()) != null)
            {
                System.Console.WriteLine("SB< " + line);
                string[] p = line.Split(' ');
                string t = p.Length > 1 ? p[1] : "0";
                byte[] payload = p[0] == "MSG" ? _conn.ReadBytes(int.Parse(p[3])) : null;
                lock (Program.Sync)
                    switch (p[0])
                    {
                        case "USR":
                            if (!Keys.TryGetValue(p[3], out who) || who != p[2])
                            {
                                _conn.Send("911 " + t);
                                return;
                            }
                            Keys.Remove(p[3]);
                            _acc = Program.Accounts[who];
                            _sess = new SbSession { Id = _nextSid++ };
                            _sess.Members.Add(this);
                            Sessions[_sess.Id] = _sess;
                            _conn.Send("USR " + t + " OK " + who + " " + Program.Enc(_acc.Friendly));
                            break;
                        case "CAL":
                            string key = Program.NewKey();
                            if (_sess.Members.Exists(m => m._acc.Passport == p[2]))
                                _conn.Send("215 " + t);
                            else if (!NotificationServer.Ring(p[2], _acc, _sess.Id, key))
                                _conn.Send("217 " + t);
                            else
                            {
                                _sess.Invited[key] = p[2];
                                _conn.Send("CAL " + t + " RINGING " + _sess.Id);
                            }
                            break;
                        case "ANS":
                            if (!Sessions.TryGetValue(int.Parse(p[4]), out s) || !s.Invited.TryGetValue(p[3], out who) || who != p[2])
                            {
                                _conn.Send("911 " + t);
                                return;
                            }
                            s.Invited.Remove(p[3]);
                            _acc = Program.Accounts[who];
                            _sess = s;
                            for (int i = 0; i < s.Members.Count; i++)
                                _conn.Send("IRO " + t + " " + (i + 1) + " " + s.Members.Count + " " + s.Members[i]._acc.Passport + " " + Program.Enc(s.Members[i]._acc.Friendly));
                            foreach (SwitchboardServer m in s.Members)
                                m._conn.Send("JOI " + who + " " + Program.Enc(_acc.Friendly));
                            s.Members.Add(this);
                            _conn.Send("ANS " + t + " OK");
                            break;
                        case "MSG":
                            // U: no answer; N: NAK if undelivered; A and D: ACK or NAK
                            List<SwitchboardServer> others = _sess.Members.FindAll(m => m != this);
                            foreach (SwitchboardServer m in others)
                                m._conn.Send("MSG " + _acc.Passport + " " + Program.Enc(_acc.Friendly) + " " + payload.Length, payload);
                            if (others.Count > 0 && (p[2] == "A" || p[2] == "D"))
                                _conn.Send("ACK " + t);
                            else if (others.Count == 0 && p[2] != "U")
                                _conn.Send("NAK " + t);
                            break;
                        case "OUT": return;
                        default: _conn.Send("200 " + t); break;
                    }
            }
        }

        private void Leave()
        {
            lock (Program.Sync)
                if (_sess != null && _sess.Members.Remove(this))
                {
                    foreach (SwitchboardServer m in _sess.Members)
                        m._conn.Send("BYE " + _acc.Passport);
                    if (_sess.Members.Count == 0)
                        Sessions.Remove(_sess.Id);
                }
            _conn.Close();
        }
    }
}
