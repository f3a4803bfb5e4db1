/*
 * Represents one contact in a UserList. It holds the contact's passport, server name, display
 * name, status, group memberships and an optional buddy-icon MsnObject. The constructor seeds the
 * display name from the server name. SetBuddyIcon builds or refreshes the MsnObject by reading a
 * file and hashing its bytes, and drops the object on any failure. Two static helpers convert
 * between UserStatus values and three-letter status codes, and Dispose only releases the reference
 * to the list.
 */
using System;
using System.Collections.Generic;

namespace renvevio.MsnLib
{
	public class User : IDisposable
	{
		/// <summary>
		/// Groups this user belongs to; UserList.RemoveUser checks a group argument against this
		/// list.
		/// </summary>
		private readonly List<Group> _groups = new List<Group>();
		private UserList _list;
		private UserStatus _status;
		private MsnObject _object;
		private string _passport;
		private string _servername;
		private string _displayname;
		private bool _isidle;
		private bool _ismobile;

		public User(UserList list, string passport, string servername)
		{
			_list = list;
			_passport = passport;
			_servername = servername;
			// The display name starts equal to the server name until DisplayName is assigned.
			_displayname = servername;
		}

		public override string ToString()
		{
			return _passport;
		}

		/// <summary>
		/// Offline and Hidden both produce "HDN", and any unlisted value falls back to "NLN". As a
		/// result, converting Hidden to a code and back with GetStatusFromName yields Offline.
		/// </summary>
		internal static string GetStatusNameFromStatus(UserStatus status)
		{
			switch (status)
			{
				case UserStatus.Available: return "NLN";
				case UserStatus.Busy: return "BSY";
				case UserStatus.Idle: return "IDL";
				case UserStatus.BeRightBack: return "BRB";
				case UserStatus.Away: return "AWY";
				case UserStatus.Phone: return "PHN";
				case UserStatus.Lunch: return "LUN";
				case UserStatus.Offline: return "HDN";
				case UserStatus.Hidden: return "HDN";
				default: return "NLN";
			}
		}

		/// <summary>
		/// The match is case-sensitive: "HDN" maps to Offline, while an unknown code, a lower-case
		/// code or null all give Available.
		/// </summary>
		internal static UserStatus GetStatusFromName(string state)
		{
			switch (state)
			{
				case "NLN": return UserStatus.Available;
				case "BSY": return UserStatus.Busy;
				case "IDL": return UserStatus.Idle;
				case "BRB": return UserStatus.BeRightBack;
				case "AWY": return UserStatus.Away;
				case "PHN": return UserStatus.Phone;
				case "LUN": return UserStatus.Lunch;
				case "HDN": return UserStatus.Offline;
				default: return UserStatus.Available;
			}
		}

		/// <summary>
		/// Returns false if opening, reading or hashing throws, and clears Object in that case, so
		/// a failure also discards an icon that was set earlier. On success, Size and the base64
		/// SHA-1 of the bytes are filled in before ComputeContentHash is called.
		/// </summary>
		public bool SetBuddyIcon(string filename)
		{
			System.IO.FileStream file = null;
			byte[] buffer = null;
			byte[] hash = null;
			int index = 0;
			System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
			// An existing object is reused, so Location is assigned only when the object is first
			// created.
			if (_object == null)
			{
				_object = new MsnObject(this, MsnObjectType.UserImage);
				_object.Location = "TFR2C2.tmp";
			}

			_object.RealLocation = filename;
			try
			{
				file = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				buffer = new byte[file.Length];
				// Read may return fewer bytes than requested, so the loop continues until the
				// buffer is full; for example, a 5000-byte file could arrive as 4096 bytes and
				// then 904.
				while (index < buffer.Length)
					index += file.Read(buffer, index, buffer.Length - index);
				file.Close();
				_object.Size = buffer.Length;
				hash = sha1.ComputeHash(buffer);
				_object.SHA1D = Convert.ToBase64String(hash);
				_object.ComputeContentHash();
			}
			catch
			{
				_object = null;
				return false;
			}
			return true;
		}

		#region Public Properties

		public List<Group> Groups
		{
			get { return _groups; }
		}

		public string Passport
		{
			get { return _passport; }
			set { _passport = value; }
		}

		public string DisplayName
		{
			get { return _displayname; }
			set { _displayname = value; }
		}

		public string ServerName
		{
			get { return _servername; }
			set
			{
				// The setter succeeds only while the current value equals ""; UserList.AddUser
				// relies on this to fill the server name from the passport. Any later assignment
				// throws, including when the current value is null.
				if (_servername == "")
					_servername = value;
				else
					throw new Exception("ServerName cannot be changed after it has been set");
			}
		}

		public UserStatus Status
		{
			get { return _status; }
			set { _status = value; }
		}

		public MsnObject Object
		{
			get { return _object; }
			set { _object = value; }
		}

		public UserList List
		{
			get { return _list; }
			set { _list = value; }
		}

		public bool IsIdle
		{
			get { return _isidle; }
			set { _isidle = value; }
		}

		public bool IsMobile
		{
			get { return _ismobile; }
			set { _ismobile = value; }
		}
		#endregion

		public void Dispose()
		{
			// the list is shared with the other users: it is not this user's to dispose
			_list = null;

		}
	}
}
