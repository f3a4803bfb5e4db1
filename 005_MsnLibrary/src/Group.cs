using System;

namespace renvevio.MsnLib
{
	/// <summary>
	/// A group of the contact list, known by its number (older protocols) or its Guid (MSNP10 and later)
	/// </summary>
	public class Group : IComparable
	{
		private readonly string _id;
		private readonly Guid _guid;
		private string _displayname;

		public Group(int id, string name)
		{
			// Number-based groups keep Guid.Empty. For example, new Group(-1, "Contacts") has ID
			// "-1".
			_id = id.ToString();
			_displayname = name;
		}

		public Group(Guid guid, string name)
		{
			_guid = guid;
			// For Guid groups, ID is the Guid's string form.
			_id = guid.ToString();
			_displayname = name;
		}

		public int CompareTo(object obj)
		{
			Group other = obj as Group;
			if (other == null)
				return -1;
			// Groups are ordered by display name, ignoring case in the current culture, not by ID.
			// Non-groups and null give -1.
			return String.Compare(_displayname, other._displayname, StringComparison.CurrentCultureIgnoreCase);
		}

		#region Public Properties
		public string ID
		{
			get { return _id; }
		}

		public Guid Guid
		{
			get { return _guid; }
		}

		public string DisplayName
		{
			get { return _displayname; }
			set { _displayname = value; }
		}
		#endregion
	}
}
