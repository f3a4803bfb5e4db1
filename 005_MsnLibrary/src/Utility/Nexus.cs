/*
 * Runs the login handshake asynchronously, with each step started from the callback of the one
 * before. It connects to the nexus host through the parent's socket factory, opens TLS, requests
 * the login server address, and parses DALogin from the reply. It then connects to that server
 * over TLS and sends the credential request. The reply raises Authenticated with the from-PP
 * value, which is also kept in UsrParameters, or raises AuthenticationFailed or ConnectionFailed
 * with a message. Most failure paths close the stream through Disconnect, and _stream is closed
 * and replaced between the two connections.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Web;

namespace renvevio.MsnLib.Utility
{
	public class Nexus
	{
		public event NexusAuthenticatedHandler Authenticated;
		public event NexusAuthenticationFailedHandler AuthenticationFailed;
		public event NexusConnectionFailedHandler ConnectionFailed;

		private Session _parent;
		private SslStream _stream;

		/// <summary>
		/// Filled by callers; GetLoginCookie reads only the "ru" entry, and GetChallengeData
		/// returns the literal "(null)" when that entry is missing.
		/// </summary>
		private readonly Dictionary<string, string> _challengedata = new Dictionary<string, string>();

		private string _loginhost;
		private string _loginpath;
		private bool _authcomplete;
		private string _args;

		private string _params;
		/// <summary>
		/// Running byte count of the redirect reply, accumulated across chained reads into a single
		/// buffer.
		/// </summary>
		private int _rdrread;

		#region Challenge format strings
		/// <summary>
		/// Arguments are {0} login path, {1} challenge "ru" value and {2} URL-encoded username;
		/// GetLoginCookie appends the password, args, Host and the closing blank line.
		/// </summary>
		private const string HEAD_FORMAT = "GET {0} HTTP/1.1\r\nAuthorization: Passport1.4 OrgVerb=GET,OrgUrl={1},sign-in={2}";
		private const string TAIL_FORMAT = "lc={0},id={1},tw={2},fs={3},ru={4},ct={5},kpp={6},kv={7},ver={8},tpf={9}\r\nUser-Agent: MSMSGS\r\nHost: {10}\r\nConnection: Keep-Alive\r\nCache-Control: no-cache\r\n";
		#endregion

		public Nexus(Session parent)
		{
			this._parent = parent;
		}

		/// <summary>
		/// Keeps args for the later credential request; the outcome is reported only through the
		/// three events.
		/// </summary>
		public void Connect(string args)
		{
			_args = args;
			this._parent.ProxiedSocketFactory("nexus.passport.com", 443,
				new ProxiedSocketFactoryResultHandler(this.EndNexusConnect));
		}

		#region Events
		/// <summary>
		/// A non-empty errormsg means the connect failed; on success the socket is wrapped in a
		/// TcpClient to obtain a stream for TLS.
		/// </summary>
		private void EndNexusConnect(Socket socket, string errormsg)
		{
			string msg;
			if (!String.IsNullOrEmpty(errormsg))
			{
				msg = "Could not connect to nexus.passport.com:" + Environment.NewLine + errormsg;
				if (ConnectionFailed != null)
					ConnectionFailed(this, msg);
				this.Disconnect();
				return;
			}

			TcpClient client = new TcpClient();
			client.Client = socket;
			// Control reaches here only if the connection succeeds.
			this._stream = new SslStream(client.GetStream());
			this._stream.BeginAuthenticateAsClient("nexus.passport.com", new AsyncCallback(this.EndNexusAuthenticate), null);
		}

		private void EndNexusAuthenticate(IAsyncResult res)
		{
			string err;
			try { this._stream.EndAuthenticateAsClient(res); }
			catch (Exception e)
			{
				err = "Could not create SSL stream to nexus.passport.com: " + Environment.NewLine + e.Message;
				if (ConnectionFailed != null)
					ConnectionFailed(this, err);
				this.Disconnect();
				return;
			}
			_parent.OnLoginProgressUpdated(LoginStep.StepTwoConnectedToNexus);
			// The request is written synchronously, then the reply is read into a 1024-byte buffer
			// passed as async state so GotLoginServer can keep filling the same array.
			byte[] buffer = Encoding.ASCII.GetBytes("GET /rdr/pprdr.asp\r\n\r\n");
			this._stream.Write(buffer);
			byte[] readbuffer = new byte[1024];
			this._stream.BeginRead(readbuffer, 0, readbuffer.Length, new AsyncCallback(this.GotLoginServer), readbuffer);
		}

		private void GotLoginServer(IAsyncResult res)
		{
			byte[] buffer = null;
			int header = -1;
			int hostEnd = -1;
			int pathStart = -1;
			int pathEnd = -1;
			string rdr = "";
			string errmsg;

			int count;
			int read;
			try
			{
				// Each completion adds to _rdrread, and the next read starts at that offset. For
				// example, reads of 600 then 300 bytes give count 900. The method fails if 1024
				// bytes arrive with no blank line or if the peer closes the connection first (read
				// returns 0).
				count = (_rdrread += (read = this._stream.EndRead(res)));
				buffer = (byte[])res.AsyncState;
				// This IndexOf() function returns the index of "\r\n\r\n" in buffer
				if (Marshal.IndexOf(buffer, Encoding.ASCII.GetBytes("\r\n\r\n"), 0) == -1)
				{
					if (read == 0 || count == buffer.Length)
						throw new Exception("The reply ended before its headers did");
					this._stream.BeginRead(buffer, count, buffer.Length - count, new AsyncCallback(this.GotLoginServer), buffer);
					return;
				}
			}
			catch (Exception e)
			{
				errmsg = "Couldn't read login server address:" + Environment.NewLine + e.Message;
				if (ConnectionFailed != null)
					ConnectionFailed(this, errmsg);
				this.Disconnect();
				return;
			}
			rdr = Encoding.ASCII.GetString(buffer);

			header = rdr.IndexOf("PassportURLs");
			if (header == -1)
			{
				if (ConnectionFailed != null)
					ConnectionFailed(this, "Nexus named no login server");
				this.Disconnect();
				return;
			}
			// For "DALogin=h/p/q,x", the host is "h" (text up to the first ',' or '/') and the
			// path is "/p/q" (from that '/' to the next ','). If a ',' comes first, no path is
			// parsed and _loginpath keeps its previous value.
			if ((header = rdr.IndexOf("DALogin=", header)) != -1)
			{
				header += ("DALogin=").Length;
				hostEnd = rdr.IndexOfAny(new char[] { ',', '/' }, header);
				this._loginhost = rdr.Substring(header, hostEnd - header);

				pathStart = rdr.IndexOf('/', header);
				if (pathStart == hostEnd)
				{
					pathEnd = rdr.IndexOf(',', pathStart);
					this._loginpath = rdr.Substring(pathStart, pathEnd - pathStart);
				}
			}
			else
			{
				if (ConnectionFailed != null)
					ConnectionFailed(this, "Nexus named no login server");
				this.Disconnect();
				return;
			}

			// The nexus stream is closed, and a new TcpClient connects directly to the parsed host
			// on port 443.
			this._stream.Close();

			TcpClient loginclient = new TcpClient();
			loginclient.BeginConnect(this._loginhost, 443, new AsyncCallback(this.EndLoginConnect), loginclient);
		}

		private void EndLoginConnect(IAsyncResult res)
		{
			TcpClient client = null;
			try
			{
				// The TcpClient arrives as async state; only a SocketException from EndConnect is
				// reported here.
				client = res.AsyncState as TcpClient;
				client.EndConnect(res);
			}
			catch (SocketException e)
			{
				string errmsg = "Could not connect to login server:" + Environment.NewLine + e.Message;
				if (ConnectionFailed != null)
					ConnectionFailed(this, errmsg);
				this.Disconnect();
				return;
			}
			// Control reaches here only if the connection succeeds.
			this._stream = new SslStream(client.GetStream());
			// TLS is authenticated against the parsed login host name.
			this._stream.BeginAuthenticateAsClient(this._loginhost, new AsyncCallback(this.EndLoginAuthenticate), null);
		}

		private void EndLoginAuthenticate(IAsyncResult res)
		{
			try
			{
				this._stream.EndAuthenticateAsClient(res);
			}
			catch (Exception e)
			{
				string errmsg = "Could not create SSL stream to login server: " + Environment.NewLine + e.Message;
				if (ConnectionFailed != null)
					ConnectionFailed(this, errmsg);
				this.Disconnect();
				return;
			}
			_parent.OnLoginProgressUpdated(LoginStep.StepThreeConnectedToLoginServer);
			this.GetLoginCookie();
		}

		private void GetLoginCookie()
		{
			// Builds the GET line and Authorization header from the path, the "ru" challenge value
			// and the username. The password and stored args are appended, followed by Host and
			// Keep-Alive, and a blank line ends the headers.
			string command = String.Format(HEAD_FORMAT, _loginpath, this.GetChallengeData("ru"),
				HttpUtility.UrlEncode(_parent.Username));
			command += ",pwd=" + HttpUtility.UrlEncode(this._parent.Password) + "," + this._args + "\r\n";
			command += "Host: " + this._loginhost + "\r\n";
			command += "Connection: Keep-Alive\r\n\r\n";
			this._stream.Write(Encoding.ASCII.GetBytes(command));

			// ReadProgress is a struct boxed as async state. Each GotCookie call unboxes a copy,
			// adds to BytesRead and passes that copy to the next BeginRead, so the count travels
			// along the chain while the Buffer array is shared.
			ReadProgress prog = new ReadProgress();
			prog.BytesRead = 0;
			prog.Buffer = new byte[2048];
			this._stream.BeginRead(prog.Buffer, prog.BytesRead, prog.Buffer.Length - prog.BytesRead, new AsyncCallback(this.GotCookie), prog);
		}

		private void GotCookie(IAsyncResult res)
		{
			ReadProgress prog = (ReadProgress)res.AsyncState;
			int index = -1;
			int endindex = -1;
			string rdr = "";
			string authdata = "";

			try
			{
				int read = this._stream.EndRead(res);
				prog.BytesRead += read;
				// Uses the same accumulate-until-blank-line logic as GotLoginServer, but with a
				// 2048-byte buffer.
				if (Marshal.IndexOf(prog.Buffer, Encoding.ASCII.GetBytes("\r\n\r\n"), 0) == -1)
				{
					if (read == 0 || prog.BytesRead == prog.Buffer.Length)
						throw new Exception("The reply ended before its headers did");
					this._stream.BeginRead(prog.Buffer, prog.BytesRead, prog.Buffer.Length - prog.BytesRead, new AsyncCallback(this.GotCookie), prog);
					return;
				}
			}
			catch (Exception e)
			{
				string errmsg = "Couldn't read login cookie:" + Environment.NewLine + e.Message;
				if (ConnectionFailed != null)
					ConnectionFailed(this, errmsg);
				this.Disconnect();
				return;
			}
			rdr = Encoding.ASCII.GetString(prog.Buffer);

			// On 401, the text after "cbtxt=" up to the end of its line is URL-decoded and passed
			// to AuthenticationFailed; if it is not found, an empty string is passed.
			if ((index = rdr.IndexOf("HTTP/1.1 401 Unauthorized")) != -1)
			{
				if ((index = rdr.IndexOf("WWW-Authenticate", index)) != -1)
				{
					if ((index = rdr.IndexOf("cbtxt=", index)) != -1)
					{
						index += ("cbtxt=").Length;
						if ((endindex = rdr.IndexOfAny(new char[] { '\r', '\n' }, index)) != -1)
							authdata = rdr.Substring(index, endindex - index);
						else
							authdata = rdr.Substring(index);
					}
				}
				if (AuthenticationFailed != null)
				{
					AuthenticationFailed(this, HttpUtility.UrlDecode(authdata));
					this.Disconnect();
				}
				return;
			}

			if ((index = rdr.IndexOf("HTTP/1.1 200 OK")) != -1)
			{
				// On 200, the value between "from-PP='" and the next quote is taken, so
				// from-PP='xyz' yields "xyz"; a missing header or closing quote is reported as a
				// failure.
				index = rdr.IndexOf("Authentication-Info: ", index);
				if (index != -1 && (index = rdr.IndexOf("from-PP='", index)) != -1)
					endindex = rdr.IndexOf("'", index + ("from-PP='").Length);
				if (index == -1 || endindex == -1)
				{
					if (AuthenticationFailed != null)
						AuthenticationFailed(this, "Authenticated okay, but received no authentication information");
					this.Disconnect();
					return;
				}
				index += ("from-PP='").Length;
				this._params = rdr.Substring(index, endindex - index);
				// AuthenticationComplete becomes true before Authenticated is raised, so handlers
				// can already read it together with UsrParameters.
				this._authcomplete = true;

				if (this.Authenticated != null)
					this.Authenticated(this, this._params);
			}
			else
			{
				// Any other status passes the reply's first line to ConnectionFailed.
				if (ConnectionFailed != null)
					ConnectionFailed(this, "The login server answered: " + rdr.Substring(0, rdr.IndexOf("\r\n")));
				this.Disconnect();
			}
		}

		#endregion
		#region Miscellaneous methods
		/// <summary>
		/// Closes whichever stream is current: the nexus stream before GotLoginServer replaces it,
		/// and the login-server stream afterwards.
		/// </summary>
		public void Disconnect()
		{
			if (this._stream != null)
				this._stream.Close();
		}

		private string GetChallengeData(string key)
		{
			if (this.ChallengeData.ContainsKey(key))
				return this.ChallengeData[key];
			else
				return "(null)";
		}
		#endregion

		#region Properties
		public Dictionary<string, string> ChallengeData
		{
			get { return this._challengedata; }
		}

		public Session Parent
		{
			get { return this._parent; }
			set { this._parent = value; }
		}

		public bool AuthenticationComplete
		{
			get { return _authcomplete; }
		}

		public string UsrParameters
		{
			get { return _params; }
		}
		#endregion

		/// <summary>
		/// Tracks how many bytes of Buffer are filled between chained reads of the login reply.
		/// </summary>
		private struct ReadProgress
		{
			public int BytesRead;
			public byte[] Buffer;
		}

	}
}
