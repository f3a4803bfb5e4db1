using System;
using System.Collections.Generic;

namespace renvevio.MsnLib
{
	/// <summary>
	/// Class for holding lists of users. This class represents an MSN allow, block, "forward" (on-list), or reverse list.
	/// </summary>
	public class UserList : IDisposable
	{
		private readonly List<User> _users = new List<User>();
		private readonly List<Group> _groups = new List<Group>();
		private readonly Queue<User> _iconrequests = new Queue<User>();
		private bool _issyncing;

		/// <summary>
		/// Accepts a three-letter MSN list identifier code (e.g. "AL", "RL", "BL") and returns the UserListType corresponding to it
		/// </summary>
		/// <param name="name">MSN list identifier code</param>
		/// <returns>UserListType identified by <paramref name="name"/></returns>
		/// <exception cref="ArgumentException">If <paramref name="name"/> is not a valid MSN list identifier code</exception>
		public static UserListType GetListTypeByName(string name)
		{
			// Only the first character decides the list, case-insensitively, so "AL", "al" and
			// "Allow" all give Allow. An empty name throws IndexOutOfRangeException rather than
			// ArgumentException.
			char acr = name.ToLower()[0];
			switch (acr)
			{
				case 'b': return UserListType.Block;
				case 'a': return UserListType.Allow;
				case 'f': return UserListType.Forward;
				case 'r': return UserListType.Reverse;
				default: throw new ArgumentException(String.Format("{0} is not a valid MSN list acronym", name));
			}
		}

		/// <summary>
		/// Accepts a UserListType and returns the MSN list identifier code corresponding to it
		/// </summary>
		/// <param name="type">UserListType whose identifier to return</param>
		/// <returns>An MSN list identifier code</returns>
		public static string GetListNameByType(UserListType type)
		{
			// Each code returned here maps back to the same type through GetListTypeByName.
			switch (type)
			{
				case UserListType.Allow: return "AL";
				case UserListType.Block: return "BL";
				case UserListType.Reverse: return "RL";
				case UserListType.Forward: return "FL";
				default: throw new ArgumentException("Apparently the UserListType enumeration grew an extra member");
			}
		}

		/// <summary>
		/// Searches for a User by the user's passport and returns it
		/// </summary>
		/// <param name="passport">One.NET passport address of user to find</param>
		/// <returns>An MsnUser object in this UserList whose Passport property is the same as that passed in</returns>
		public User FindUserByPassport(string passport)
		{
			// The passport match is exact and case-sensitive. The first match wins, and null means
			// the passport is not on this list.
			foreach (User user in this._users)
				if (user.Passport == passport)
					return user;
			return null;
		}

		/// <summary>
		/// Searches for a Group by its ID and returns it
		/// </summary>
		/// <param name="groupid">ID of Group to find</param>
		/// <returns>A Group with an ID matching <paramref name="groupid"/> or null if no such Group exists</returns>
		public Group FindGroupByID(string groupid)
		{
			foreach (Group group in this._groups)
				if (group.ID == groupid)
					return group;
			return null;
		}

		public Group FindGroupByName(string displayname)
		{
			foreach (Group group in this._groups)
				if (group.DisplayName == displayname)
					return group;
			return null;
		}

		public Group FindGroupByGuid(Guid guid)
		{
			foreach (var group in _groups)
				if (group.Guid == guid)
					return group;

			return null;
		}

		/// <summary>
		/// This function simply checks whether the user can be added to the list or not and should not be called directly. Use renvevio.MsnLib.Session instead.
		/// </summary>
		/// <param name="user">User to add to this group</param>
		/// <param name="group">Group to add user to. If group is not null, the user will be added to the Forward list</param>
		/// <exception cref="System.ArgumentException">If <paramref name="user"/> already exists in this group</exception>
		public bool AddUser(User user, Group group)
		{
			// A duplicate passport throws before the other checks run, so it is never reported
			// through the false return.
			if (FindUserByPassport(user.Passport) != null)
				throw new ArgumentException(String.Format("User {0} already exists in this UserList", user.Passport));
			// This sets ServerName even when the call later returns false, so a rejected user may
			// still come back changed.
			if (user.ServerName == "")
				user.ServerName = user.Passport;
			// The group is matched by display name, not by reference, so a different Group object
			// with the same name passes.
			if (group != null && FindGroupByName(group.DisplayName) == null)
				return false;

			return true;
		}

		/// <summary>
		/// This function checks whether or not the specified user can be removed from the specified group.
		/// Calling this function by itself doe snot actually remove the user from the list. Use renvevio.MsnLib.Session.UserList instead.
		/// </summary>
		/// <param name="user">User to remove from this list</param>
		/// <param name="group">If non-null, the user is removed from that group, otherwise it is removed from the entire list</param>
		/// <exception cref="System.ArgumentException">If <paramref name="user"/> does not exist in this group or if <paramref name="group"/> is not null and the specified user does not exist in the specified group.</exception>
		public void RemoveUser(User user, Group group)
		{
			if (FindUserByPassport(user.Passport) == null)
				throw new ArgumentException(String.Format("User {0} does not exist in this UserList", user.Passport));
			// Membership is read from the passed user's Groups, not from the User instance stored
			// in this list.
			if (group != null && !user.Groups.Contains(group))
				throw new ArgumentException(String.Format("User {0} does not belong to group {1}", user.Passport, group.DisplayName));
		}

		#region Public Properties
		/// <summary>
		/// This returns the live list, so callers that change it change this UserList directly.
		/// </summary>
		public List<User> Users
		{
			get { return _users; }
		}

		public List<Group> Groups
		{
			get { return _groups; }
		}

		public bool IsSyncing
		{
			get { return _issyncing; }
			set { _issyncing = value; }
		}
		#endregion

		public void Dispose()
		{
		}
	}
}
