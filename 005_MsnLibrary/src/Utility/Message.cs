/*
 * Holds the MIME payload of an MSG command in both directions. A received message is created with
 * its command and filled by ParsePayload, which splits the headers into a content type plus a
 * case-insensitive attribute table, and for P2P content reads a 48-byte binary header before the
 * body. A message to send is created from its MessageType, filled through SetAttribute and
 * SetBinaryData, and turned into bytes by GeneratePayload, which writes the P2P header and a
 * 4-byte footer for SLP. TextMessageToHTML converts a text body and its format header into HTML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

namespace renvevio.MsnLib.Utility
{
	/// <summary>
	/// The MIME payload of a MSG command, read from the server or built to send
	/// </summary>
	public class Message
	{
		/// <summary>
		/// CRLF CRLF, the blank line that ends the MIME headers.
		/// </summary>
		private static readonly byte[] _headerend = new byte[] { 13, 10, 13, 10 };

		private readonly Session _parent;
		private readonly MsnCommand _command;
		/// <summary>
		/// Header names match case-insensitively, and a repeated header keeps its last value.
		/// </summary>
		private readonly Dictionary<string, string> _attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly P2PHeader _header = new P2PHeader();
		private string _contenttype = "";
		private string _remoteuser = "";
		/// <summary>
		/// Stays 'N' unless the type constructor sets another flag.
		/// </summary>
		private char _flag = 'N';
		private MessageType _type = MessageType.Unknown;
		private Transaction _trans;
		/// <summary>
		/// Starts empty rather than null, so a message with no body serializes and parses as zero
		/// bytes.
		/// </summary>
		private byte[] _body = new byte[0];

		/// <summary>
		/// Creates a message received from the server; ParsePayload reads its content
		/// </summary>
		public Message(Session parent, MsnCommand command)
		{
			_parent = parent;
			_command = command;
		}

		/// <summary>
		/// Creates a message to send, with the content type and acknowledgement flag of its type
		/// </summary>
		public Message(MessageType type)
		{
			_type = type;
			// Types not listed here, such as Unknown, keep an empty content type and flag 'N'.
			switch (type)
			{
				case MessageType.Text:
					_contenttype = "text/plain";
					break;
				case MessageType.Typing:
					_contenttype = "text/x-msmsgscontrol";
					_flag = 'U';
					_body = Encoding.UTF8.GetBytes("\r\n");
					break;
				case MessageType.Capabilities:
					_contenttype = "text/x-clientcaps";
					_flag = 'U';
					break;
				case MessageType.Nudge:
					_contenttype = "text/x-msnmsgr-datacast";
					_body = Encoding.UTF8.GetBytes("ID: 1\r\n\r\n");
					break;
				case MessageType.SLP:
					_contenttype = "application/x-msnmsgrp2p";
					_flag = 'D';
					break;
			}
		}

		/// <summary>
		/// Takes the bytes after the MSG command line. If no blank line is found, the whole payload
		/// counts as headers and the body ends up empty, because start becomes Math.Min(Length + 4,
		/// Length) = Length.
		/// </summary>
		public void ParsePayload(byte[] payload)
		{
			int cut = Marshal.IndexOf(payload, _headerend, 0);
			if (cut == -1)
				cut = payload.Length;
			foreach (string line in Encoding.UTF8.GetString(payload, 0, cut).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				int colon = line.IndexOf(':');
				if (colon == -1)
					continue;
				string name = line.Substring(0, colon).Trim();
				string value = line.Substring(colon + 1).Trim();
				// Parameters are dropped and the type is lowercased, so "Text/Plain;
				// charset=UTF-8" becomes "text/plain", the form the comparison below and
				// GeneratePayload use.
				if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
					_contenttype = value.Split(';')[0].Trim().ToLower();
				else
					_attributes[name] = value;
			}
			int start = Math.Min(cut + 4, payload.Length);
			// The binary header is read only when at least 48 bytes follow the MIME headers;
			// otherwise everything left becomes the body and the header keeps zero fields.
			if (_contenttype == "application/x-msnmsgrp2p" && payload.Length >= start + P2PHeader.LENGTH)
			{
				_header.Read(payload, start);
				start += P2PHeader.LENGTH;
				// The body is MessageSize bytes, capped to what is present. The trailing footer is
				// left out this way: with 100 bytes after the header and MessageSize 96, the body
				// is 96 bytes.
				_body = new byte[Math.Min(_header.MessageSize, payload.Length - start)];
			}
			else
				_body = new byte[payload.Length - start];
			Array.Copy(payload, start, _body, 0, _body.Length);
		}

		/// <summary>
		/// Writes the MIME-Version and Content-Type lines (with a charset only for Text), then the
		/// attributes in dictionary order, then the blank line. For SLP, the 48-byte P2P header,
		/// the body and a 4-byte zero footer follow.
		/// </summary>
		public byte[] GeneratePayload()
		{
			StringBuilder head = new StringBuilder("MIME-Version: 1.0\r\n");
			head.AppendFormat("Content-Type: {0}{1}\r\n", _contenttype, _type == MessageType.Text ? "; charset=UTF-8" : "");
			foreach (KeyValuePair<string, string> pair in _attributes)
				head.AppendFormat("{0}: {1}\r\n", pair.Key, pair.Value);
			head.Append("\r\n");
			MemoryStream result = new MemoryStream();
			byte[] headbytes = Encoding.UTF8.GetBytes(head.ToString());
			result.Write(headbytes, 0, headbytes.Length);
			// The header's message size comes from the body's current length, so SetBinaryData has
			// to be called before this.
			if (_type == MessageType.SLP)
				_header.Write(result, _body.Length);
			result.Write(_body, 0, _body.Length);
			if (_type == MessageType.SLP)
				result.Write(new byte[4], 0, 4);	// footer: application id 0 for MSNSLP
			return result.ToArray();
		}

		/// <summary>
		/// Returns a header of the message, or "" if it has none
		/// </summary>
		public string Attributes(string name)
		{
			// Callers test for a missing header by comparing against "", as TextMessageToHTML
			// does.
			string value;
			return _attributes.TryGetValue(name, out value) ? value : "";
		}

		public void SetAttribute(string name, string value)
		{
			_attributes[name] = value;
		}

		public void SetBinaryData(byte[] data)
		{
			_body = data;
		}

		/// <summary>
		/// Reads the "Name: value" lines of the body, as in invitation messages
		/// </summary>
		public Dictionary<string, string> GetFieldsFromBody()
		{
			// Unlike the attribute table, these names are case-sensitive, and a repeated name
			// keeps its last value.
			Dictionary<string, string> fields = new Dictionary<string, string>();
			foreach (string line in Encoding.UTF8.GetString(_body).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				int colon = line.IndexOf(':');
				if (colon != -1)
					fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
			}
			return fields;
		}

		public override string ToString()
		{
			return Encoding.UTF8.GetString(GeneratePayload());
		}

		/// <summary>
		/// Turns a text/plain message and its X-MMS-IM-Format header (font, effects, BGR colour) into HTML
		/// </summary>
		public static string TextMessageToHTML(Message msg)
		{
			// The body is HTML-encoded before the line breaks become <br/>, so the tags added
			// below are the only markup.
			string html = HttpUtility.HtmlEncode(Encoding.UTF8.GetString(msg._body)).Replace("\r\n", "<br/>");
			string format = msg.Attributes("X-MMS-IM-Format");
			if (format == "")
				return html;
			// Default colour is black when CO is absent.
			string face = "", effects = "", color = "000000";
			foreach (string field in format.Split(';'))
			{
				string[] pair = field.Trim().Split(new char[] { '=' }, 2);
				if (pair.Length < 2)
					continue;
				// The font name arrives URL-encoded, for example with spaces escaped.
				if (pair[0] == "FN")
					face = HttpUtility.UrlDecode(pair[1]);
				else if (pair[0] == "EF")
					effects = pair[1];
				else if (pair[0] == "CO")
					color = pair[1].PadLeft(6, '0');
			}
			// Each effect wraps what is already there, so the first letter ends up innermost: EF
			// "BI" gives <i><b>text</b></i>.
			foreach (char effect in effects)
				if ("BIUS".IndexOf(effect) != -1)
					html = string.Format("<{0}>{1}</{0}>", char.ToLower(effect), html);
			// Swaps the outer byte pairs from BGR to RGB: "0000ff" becomes "ff0000". Only the
			// first six characters are used.
			color = color.Substring(4, 2) + color.Substring(2, 2) + color.Substring(0, 2);
			return string.Format("<font face=\"{0}\" color=\"#{1}\">{2}</font>", HttpUtility.HtmlEncode(face), HttpUtility.HtmlEncode(color), html);
		}

		#region Public Properties
		public MsnCommand Command
		{
			get { return _command; }
		}

		public string ContentType
		{
			get { return _contenttype; }
			// Null becomes "" and the value is lowercased, matching how ParsePayload stores
			// content types.
			set { _contenttype = value == null ? "" : value.ToLower(); }
		}

		public string RemoteUser
		{
			get { return _remoteuser; }
			set { _remoteuser = value; }
		}

		public char Flag
		{
			get { return _flag; }
			set { _flag = value; }
		}

		public MessageType Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public Transaction Transaction
		{
			get { return _trans; }
			set { _trans = value; }
		}

		public P2PHeader Header
		{
			get { return _header; }
		}

		public byte[] Body
		{
			get { return _body; }
		}
		#endregion
	}

	/// <summary>
	/// The 48-byte binary header of an application/x-msnmsgrp2p message (little-endian fields)
	/// </summary>
	public class P2PHeader
	{
		/// <summary>
		/// 4+4+8+8+4+4 = 32 bytes of fields plus 16 acknowledgement bytes. Read consumes only the
		/// 32, and ParsePayload skips the full 48.
		/// </summary>
		public const int LENGTH = 48;

		public uint SessionID { get; set; }
		public uint MsgID { get; set; }
		public ulong Offset { get; set; }
		public ulong TotalSize { get; set; }
		public int MessageSize { get; set; }
		public uint Flags { get; set; }

		/// <summary>
		/// The index is passed by ref, so each Marshal call moves it past the field it read.
		/// </summary>
		internal void Read(byte[] buffer, int index)
		{
			SessionID = Marshal.ByteArrayToUint32(buffer, ref index);
			MsgID = Marshal.ByteArrayToUint32(buffer, ref index);
			Offset = Marshal.ByteArrayToUint64(buffer, ref index);
			TotalSize = Marshal.ByteArrayToUint64(buffer, ref index);
			MessageSize = (int)Marshal.ByteArrayToUint32(buffer, ref index);
			Flags = Marshal.ByteArrayToUint32(buffer, ref index);
		}

		internal void Write(Stream stream, int messagesize)
		{
			// The writer is flushed but not disposed, because disposing it would close the stream
			// before the body is written.
			BinaryWriter writer = new BinaryWriter(stream);
			writer.Write(SessionID);
			writer.Write(MsgID);
			writer.Write(Offset);
			// A TotalSize of 0 means a single-chunk message, so the body length is written as the
			// total.
			writer.Write(TotalSize == 0 ? (ulong)messagesize : TotalSize);
			writer.Write(messagesize);
			writer.Write(Flags);
			writer.Write(new byte[16]);	// acknowledgement fields, unused when sending
			writer.Flush();
		}
	}
}
