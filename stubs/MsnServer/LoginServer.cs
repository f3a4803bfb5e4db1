// Stand-in for the retired MSN service: Nexus (which names the login server) and the Passport login server,
// both over TLS on one listener. The login checks sign-in and pwd against the accounts and issues the ticket
// the notification server then accepts once.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace MsnServer
{
    static class LoginServer
    {
        private const string LOGINPATH = "/login2.srf";
        private static X509Certificate2 _cert;

        public static void Start(string pfx, int port)
        {
            _cert = new X509Certificate2(pfx, "");
            Program.Serve(port, Run);
        }

        private static void Run(TcpClient client)
        {
            var ssl = new SslStream(client.GetStream());
            ssl.AuthenticateAsServer(_cert, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
            var conn = new Conn(ssl);
            string req;
            while ((req = conn.ReadLine("\r\n\r\n")) != null)
            {
                string path = req.Split(' ', '\r')[1];
                System.Console.WriteLine("TLS< GET " + path);
                if (path == "/rdr/pprdr.asp")
                    conn.Send("HTTP/1.1 200 OK\r\nPassportURLs: DARealm=Passport.Net,DALogin=localhost" + LOGINPATH
                        + ",DAReg=http://localhost/,Properties=http://localhost/\r\nContent-Length: 0\r\n");
                else if (path == LOGINPATH)
                    conn.Send(Login(Field(req, "sign-in="), Field(req, "pwd=")));
                else
                    conn.Send("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n");
            }
        }

        private static string Login(string user, string pwd)
        {
            Account acc;
            lock (Program.Sync)
            {
                if (user == null || !Program.Accounts.TryGetValue(user, out acc) || acc.Password != pwd)
                    return "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Passport1.4 da-status=failed,srealm=Passport.NET,ts=-3,prompt,cbtxt="
                        + Program.Enc("The e-mail address or password is incorrect") + "\r\nContent-Length: 0\r\n";
                string ticket = "t=" + Program.NewKey() + Program.NewKey();
                Program.Tickets[ticket] = user;
                return "HTTP/1.1 200 OK\r\nAuthentication-Info: Passport1.4 da-status=success,tname=MSPAuth,from-PP='" + ticket
                    + "',ru=http://localhost/\r\nContent-Length: 0\r\n";
            }
        }

        /// <summary>A field of the Authorization: Passport1.4 header, URL-decoded; null when missing.</summary>
        private static string Field(string req, string name)
        {
            int i = req.IndexOf("Authorization: Passport1.4 ");
            if (i < 0 || (i = req.IndexOf("," + name, i)) < 0)
                return null;
            i += name.Length + 1;
            int end = req.IndexOfAny(new[] { ',', '\r' }, i);
            return WebUtility.UrlDecode(end < 0 ? req.Substring(i) : req.Substring(i, end - i));
        }
    }
}
