// Stand-in for the retired MSN service: starts the notification server, the switchboard and the
// Nexus/login server, with the accounts of a small text file. Written from what MsnLib sends and parses.
//
// Usage: MsnServer.exe <accounts file> <certificate .pfx> [notification port] [switchboard port] [login port]
//        (defaults 1863, 1864, 443; everything listens on 127.0.0.1)
// Accounts file, one item a line ('#' starts a comment); group and contact lines belong to the last user:
//   user <passport> <password> <friendly name>
//   group <name>
//   contact <passport> <lists: FL,AL,BL,RL> [group,group]
// Whoever has a user on FL gets RL on that user's list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MsnServer
{
    class Contact
    {
        public int Lists;
        public readonly Guid Guid = Guid.NewGuid();
        public readonly List<Guid> Groups = new List<Guid>();
    }

    class Account
    {
        public string Passport, Password, Friendly;
        public readonly List<KeyValuePair<string, Guid>> Groups = new List<KeyValuePair<string, Guid>>();
        public readonly Dictionary<string, Contact> Contacts = new Dictionary<string, Contact>();

        public Contact Entry(string passport)
        {
            Contact c;
            if (!Contacts.TryGetValue(passport, out c))
                Contacts[passport] = c = new Contact();
            return c;
        }

        public bool Has(string passport, int list)
        {
            Contact c;
            return Contacts.TryGetValue(passport, out c) && (c.Lists & list) != 0;
        }
    }

    /// <summary>A line-and-payload connection of the MSN wire.</summary>
    class Conn
    {
        private readonly Stream _stream;
        private byte[] _buf = new byte[4096];
        private int _len;

        public Conn(Stream stream)
        {
            _stream = stream;
        }

        private bool Fill()
        {
            if (_len == _buf.Length)
                Array.Resize(ref _buf, _buf.Length * 2);
            int n = _stream.Read(_buf, _len, _buf.Length - _len);
            _len += n;
            return n > 0;
        }

        private byte[] Take(int count, int skip)
        {
            byte[] res = new byte[count];
            Array.Copy(_buf, res, count);
            _len -= count + skip;
            Array.Copy(_buf, count + skip, _buf, 0, _len);
            return res;
        }

        /// <summary>Reads up to the given end (a CRLF by default); null when the other side has closed.</summary>
        public string ReadLine(string end = "\r\n")
        {
            byte[] e = Encoding.ASCII.GetBytes(end);
            while (true)
            {
                for (int i = 0; i + e.Length <= _len; i++)
                {
                    int k = 0;
                    while (k < e.Length && _buf[i + k] == e[k])
                        k++;
                    if (k == e.Length)
                        return Encoding.UTF8.GetString(Take(i, e.Length));
                }
                if (!Fill())
                    return null;
            }
        }

        public byte[] ReadBytes(int count)
        {
            while (_len < count)
                if (!Fill())
                    throw new IOException("closed");
            return Take(count, 0);
        }

        public void Send(string line, byte[] payload = null)
        {
            byte[] head = Encoding.UTF8.GetBytes(line + "\r\n");
            Console.WriteLine("> " + line.TrimEnd());
            try
            {
                lock (this)
                {
                    _stream.Write(head, 0, head.Length);
                    if (payload != null)
                        _stream.Write(payload, 0, payload.Length);
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        public void Close()
        {
            _stream.Close();
        }
    }

    static class Program
    {
        public static readonly object Sync = new object();
        public static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        public static readonly Dictionary<string, string> Tickets = new Dictionary<string, string>();
        public static readonly Random Rnd = new Random();
        /// <summary>
        /// Every listener here binds only to this loopback address, whereas the real MSN service
        /// accepted clients over the network.
        /// </summary>
        public static string Host = "127.0.0.1";
        public static int SbPort = 1864;

        public static string Enc(string s)
        {
            return Uri.EscapeDataString(s);
        }

        public static int ListBit(string name)
        {
            return 1 << Array.IndexOf(new[] { "FL", "AL", "BL", "RL" }, name);
        }

        public static string NewKey()
        {
            lock (Rnd)
                return Rnd.Next().ToString("x8") + Rnd.Next().ToString("x8");
        }

        public static void Serve(int port, Action<TcpClient> handler)
        {
            var listener = new TcpListener(IPAddress.Parse(Host), port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        try { handler(client); }
                        catch (Exception e) { Console.WriteLine("connection ended: " + e.Message); }
                        finally { client.Close(); }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static void LoadAccounts(string file)
        {
            Account last = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string[] f = raw.Trim().Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0 || f[0].StartsWith("#"))
                    continue;
                if (f[0] == "user")
                    Accounts[f[1]] = last = new Account { Passport = f[1], Password = f[2], Friendly = f.Length > 3 ? f[3] : f[1] };
                else if (f[0] == "group")
                    last.Groups.Add(new KeyValuePair<string, Guid>(raw.Trim().Substring(6).Trim(), Guid.NewGuid()));
                else if (f[0] == "contact")
                {
                    Contact c = last.Entry(f[1]);
                    foreach (string list in f[2].Split(','))
                        c.Lists |= ListBit(list);
                    if (f.Length > 3)
                        foreach (string name in f[3].Split(','))
                            c.Groups.Add(last.Groups.Find(g => g.Key == name.Trim()).Value);
                }
            }
            foreach (Account a in Accounts.Values)
                foreach (var pair in a.Contacts)
                    if ((pair.Value.Lists & 1) != 0 && Accounts.ContainsKey(pair.Key))
                        Accounts[pair.Key].Entry(a.Passport).Lists |= 8;
        }

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: MsnServer.exe <accounts file> <certificate .pfx> [ns port] [sb port] [login port]");
                Environment.Exit(2);
            }
            LoadAccounts(args[0]);
            int nsPort = args.Length > 2 ? int.Parse(args[2]) : 1863;
            SbPort = args.Length > 3 ? int.Parse(args[3]) : 1864;
            int loginPort = args.Length > 4 ? int.Parse(args[4]) : 443;
            Serve(nsPort, NotificationServer.Run);
            Serve(SbPort, SwitchboardServer.Run);
            LoginServer.Start(args[1], loginPort);
            Console.WriteLine("MsnServer ready: notification {0}:{1}, switchboard {0}:{2}, login {0}:{3}, {4} accounts",
                Host, nsPort, SbPort, loginPort, Accounts.Count);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
