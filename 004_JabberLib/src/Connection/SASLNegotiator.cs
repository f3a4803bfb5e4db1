/*
 * Runs the client side of SASL login on a connection that is authenticating. StartNegotiation
 * picks a mechanism from the server's offered list and sends the auth element, and every element
 * the server sends back is then passed to DataReceived. The state field routes each reply, first
 * to ProcessAuthReply and, once a challenge has been answered, to ProcessResponseReply. A failure
 * or success reply raises NegotiationFailed or NegotiationSucceeded, while a challenge is answered
 * with a response element built from the parent's JID node and password.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using renvevio.JabberLib.Delegates;
using renvevio.JabberLib.ProtocolElements;
using renvevio.JabberLib.ProtocolElements.SaslElements;

namespace renvevio.JabberLib.Connection
{
	internal class SASLNegotiator
	{
		private readonly XmppConnection connection;
		/// <summary>
		/// Starts as NotStarted, so DataReceived ignores every element until an auth element has
		/// been sent.
		/// </summary>
		private NegotiationState state;
		private string activeMechanism;
		/// <summary>
		/// Counts response elements sent since the last StartNegotiation; nothing shown here reads
		/// it.
		/// </summary>
		private int responsesSent;

		public event SaslNegotiationFailedHandler NegotiationFailed;
		public event ConnectionFinishedHandler NegotiationSucceeded;

		public SASLNegotiator(XmppConnection connection)
		{
			// Construction throws InvalidOperationException unless the connection is already in
			// the Authenticating state.
			if (connection.State != ConnectionState.Authenticating)
			{
				throw new InvalidOperationException("The connection is in an invalid state for SASL negotiation");
			}
			this.connection = connection;
		}

		public void StartNegotiation(FeaturesElement saslStreamFeatures)
		{
			responsesSent = 0;

			// We know we support both DIGEST-MD5 and PLAIN authentication.
			// We prefer DIGEST-MD5 because it doesn't send cleartext passwords.
			if (saslStreamFeatures.SupportedSASLMechanisms.Contains("DIGEST-MD5"))
			{
				activeMechanism = "DIGEST-MD5";
				SendDigestMd5Auth();
			}
			else if (saslStreamFeatures.SupportedSASLMechanisms.Contains("PLAIN"))
			{
				activeMechanism = "PLAIN";
				SendPlainAuth();
			}
			else
			{
				// When the server offers neither mechanism, InvalidMechanism is reported, nothing
				// is sent and the state does not move to SentAuth.
				OnNegotiationFailed(SaslFailureReason.InvalidMechanism);
			}
		}

		public void DataReceived(Element element)
		{
			switch (state)
			{
				case NegotiationState.SentAuth:
					ProcessAuthReply(element);
					break;
				case NegotiationState.SentResponse:
					ProcessResponseReply(element);
					break;
			}
		}

		private void ProcessAuthReply(Element element)
		{
			// Names are lowercased first, so "Success" and "success" are handled alike; any other
			// name is ignored without a reply.
			string elemName = element.Name.ToLowerInvariant();
			if (elemName == "failure")
			{
				FailureElement fail = new FailureElement(element);
				OnNegotiationFailed(fail.Reason);
			}
			else if (elemName == "success")
			{
				SuccessElement succ = new SuccessElement(element);
				OnNegotiationSucceeded();
			}
			else if (elemName == "challenge")
			{
				ChallengeElement chall = new ChallengeElement(element);
				switch (activeMechanism)
				{
					case "PLAIN":
						this.SendPlainResponse();
						break;
					case "DIGEST-MD5":
						SendDigestMd5Response(chall);
						break;
				}
				// From here on, replies go to ProcessResponseReply, which answers only DIGEST-MD5
				// challenges.
				state = NegotiationState.SentResponse;
			}
		}

		private void ProcessResponseReply(Element element)
		{
			string elemName = element.Name.ToLowerInvariant();
			if (elemName == "failure")
			{
				FailureElement fail = new FailureElement(element);
				OnNegotiationFailed(fail.Reason);
			}
			else if (elemName == "success")
			{
				SuccessElement succ = new SuccessElement(element);
				OnNegotiationSucceeded();
			}
			else if (elemName == "challenge")
			{
				ChallengeElement chall = new ChallengeElement(element);
				switch(activeMechanism)
				{
					case "DIGEST-MD5":
						SendDigestMd5Response(chall);
						break;
				}
			}
		}

		private void SendPlainAuth()
		{
			StringBuilder plainResponseBuilder = new StringBuilder();
			// The message is NUL, node, NUL, password, encoded as UTF-8 and then Base64; node "a"
			// with password "b" gives the bytes 00 61 00 62 and the text "AGEAYg==".
			plainResponseBuilder.Append('\0');
			plainResponseBuilder.Append(connection.Parent.JID.Node);
			plainResponseBuilder.Append('\0');
			plainResponseBuilder.Append(connection.Parent.Password);
			string plainResponse = Convert.ToBase64String(Encoding.UTF8.GetBytes(plainResponseBuilder.ToString()));
			connection.SendXmppElement(AuthElement.Create("PLAIN", plainResponse));
			state = NegotiationState.SentAuth;
		}

		private void SendDigestMd5Auth()
		{
			connection.SendXmppElement(AuthElement.Create(activeMechanism));
			state = NegotiationState.SentAuth;
		}

		private void SendPlainResponse()
		{
			StringBuilder plainResponseBuilder = new StringBuilder();
			plainResponseBuilder.Append('\0');
			plainResponseBuilder.Append(connection.Parent.JID.Node);
			plainResponseBuilder.Append('\0');
			plainResponseBuilder.Append(connection.Parent.Password);
			// The same NUL-separated text is handed to ResponseElement.Create without the Base64
			// step used in SendPlainAuth.
			connection.SendXmppElement(ResponseElement.Create(plainResponseBuilder.ToString()));
			responsesSent++;
		}

		private void SendDigestMd5Response(ChallengeElement challenge)
		{
			string challengeData = challenge.ChallengeData;

			// Splits the challenge on commas outside double quotes, so realm="a,b",nonce="x"
			// yields the two pieces realm="a,b" and nonce="x".
			bool inQuote = false;
			int lastStart = 0;
			List<string> splitOffer = new List<string>();

			for (int i = 0; i < challengeData.Length; i++)
			{
				if (challengeData[i] == '"')
				{
					inQuote = !inQuote;
					continue;
				}
				if (challengeData[i] == ',' && !inQuote)
				{
					splitOffer.Add(challengeData.Substring(lastStart, i - lastStart));
					lastStart = i + 1;
				}
			}
			if (lastStart < challengeData.Length)
			{
				splitOffer.Add(challengeData.Substring(lastStart));
			}

			Dictionary<string, string> dict = new Dictionary<string, string>();

			foreach (string s in splitOffer)
			{
				// Each piece splits at its first '=' only, so a value containing '=' stays whole;
				// quotes are trimmed, a repeated key keeps its last value, and a piece without '='
				// is dropped.
				string[] keyValue = s.Split(new char[] { '=' }, 2);
				if (keyValue.Length == 2)
				{
					dict[keyValue[0]] = keyValue[1].Trim('"');
				}
			}

			string resp = "";
			// A challenge carrying rspauth holds the server's proof and is answered with an empty
			// response element.
			if (!dict.ContainsKey("rspauth"))
			{
				// The 32 random bytes become a 64-character lowercase hex client nonce.
				byte[] cnonceBuf = new byte[32];
				RandomNumberGenerator.Create().GetBytes(cnonceBuf);

				string cnonceStr = ToHexString(cnonceBuf);
				string nc = "00000001";
				string digesturi = "xmpp/" + connection.Server;
				// realm and charset are optional (RFC 2831): no realm is the empty one, no charset is ISO 8859-1
				string realm;
				if (!dict.TryGetValue("realm", out realm))
					realm = "";
				bool utf8 = dict.ContainsKey("charset");

				MD5 md5 = MD5.Create();

				// Hashes node:realm:password to 16 raw bytes, using UTF-8 when the server sent a
				// charset and ISO-8859-1 otherwise; ":nonce:cnonce" is then appended as ASCII and
				// the whole is hashed again. A challenge without a nonce makes this lookup throw
				// KeyNotFoundException.
				byte[] a1b1 = md5.ComputeHash((utf8 ? Encoding.UTF8 : Encoding.GetEncoding("ISO-8859-1")).GetBytes(string.Format("{0}:{1}:{2}", connection.Parent.JID.Node, realm, connection.Parent.Password)));
				byte[] a1b2 = Encoding.ASCII.GetBytes(string.Format(":{0}:{1}", dict["nonce"], cnonceStr));

				byte[] a1m = new byte[a1b1.Length + a1b2.Length];
				Array.Copy(a1b1, 0, a1m, 0, a1b1.Length);
				Array.Copy(a1b2, 0, a1m, a1b1.Length, a1b2.Length);

				byte[] a1 = md5.ComputeHash(a1m);
				byte[] a2x = md5.ComputeHash(Encoding.ASCII.GetBytes(string.Format("AUTHENTICATE:{0}", digesturi)));

				// The final digest is MD5 over hex(A1):nonce:00000001:cnonce:auth:hex(A2), written
				// as 32 hex digits.
				string response = ToHexString(a1) + ":" + dict["nonce"] + ":" + nc + ":" + cnonceStr + ":" + "auth" + ":" + ToHexString(a2x);

				byte[] responseHash = md5.ComputeHash(Encoding.UTF8.GetBytes(response));
				string responseStr = ToHexString(responseHash);

				// The charset is echoed back, with its trailing comma and space, only when the
				// server sent one.
				resp = string.Format("username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", cnonce=\"{3}\", nc={4}, qop={5}, digest-uri=\"{6}\", {7}response={8}",
					connection.Parent.JID.Node,
					realm,
					dict["nonce"],
					cnonceStr,
					nc,
					"auth",
					digesturi,
					utf8 ? "charset=" + dict["charset"] + ", " : "",
					responseStr);
			}
			connection.SendXmppElement(ResponseElement.Create(resp));
			responsesSent++;
		}

		/// <summary>
		/// Writes each byte as two lowercase hex digits, so 10 becomes "0a" and a 16-byte MD5 hash
		/// becomes 32 characters.
		/// </summary>
		private static string ToHexString(byte[] buffer)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in buffer)
			{
				sb.Append(b.ToString("x2"));
			}
			return sb.ToString().ToLowerInvariant();
		}

		/// <summary>
		/// Raised on the calling thread and skipped when nobody subscribes.
		/// </summary>
		private void OnNegotiationFailed(SaslFailureReason reason)
		{
			if (NegotiationFailed != null)
			{
				NegotiationFailed(this, new SaslNegotiationFailedEventArgs(reason));
			}
		}

		private void OnNegotiationSucceeded()
		{
			if (NegotiationSucceeded != null)
			{
				NegotiationSucceeded(this, new EventArgs());
			}
		}

		private enum NegotiationState
		{
			NotStarted,
			SentAuth,
			SentResponse
		}
	}
}
