/*
 * Parses one received protocol line into a command name, URL-decoded space-separated parameters
 * and a transaction ID, with an optional byte payload. CommandProcessor.ProcessCommand uses the ID
 * to find the matching sent Transaction and stores it in Reference.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace renvevio.MsnLib.Utility
{
	public class MsnCommand
	{
		private readonly List<string> _parameters = new List<string>();
		private string _command;
		private string _original;
		private Transaction _trans;
		private byte[] _payload = null;
		private int _transid = -1;

		public MsnCommand(string cmd)
		{
			if (String.IsNullOrEmpty(cmd))
				throw new ArgumentException("Initializing string cannot be null or empty");
			// Trailing CR and LF characters are removed, so ToString returns the line without
			// them.
			if (cmd.EndsWith("\r\n"))
				cmd = cmd.TrimEnd('\r', '\n');

			_original = cmd;

			int firstspace = cmd.IndexOf(' ');
			this._command = firstspace != -1 ? cmd.Substring(0, firstspace) : cmd;
			if (firstspace != -1)
			{
				string paramstring = cmd.Substring(firstspace + 1);
				this._parameters = new List<string>(paramstring.Split(' '));
				// The ID is parsed from the first parameter before decoding. "CHG 12 NLN" gives
				// command "CHG", parameters ["12","NLN"] and ID 12. A non-numeric first parameter
				// makes TryParse write 0, and a line with no space also gets ID 0.
				int.TryParse(this._parameters[0], out this._transid);
				for (int i = 0; i < this._parameters.Count; i++)
					this._parameters[i] = HttpUtility.UrlDecode(this._parameters[i]);
			}
			else
				_transid = 0;
		}

		public MsnCommand(string cmd, byte[] payload) : this(cmd)
		{
			_payload = payload;
		}

		public string Command
		{
			get { return this._command; }
		}

		public List<string> Parameters
		{
			get { return this._parameters; }
		}

		public int TransactionID
		{
			get { return this._transid; }
		}

		public byte[] Payload
		{
			get { return this._payload; }
		}

		public Transaction Reference
		{
			get { return this._trans; }
			set { this._trans = value; }
		}

		public override string ToString()
		{
			return _original;
		}
	}
}
