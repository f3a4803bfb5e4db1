using System;
using System.Collections.ObjectModel;
using renvevio.shaim.Services;
namespace renvevio.shaim
{
	/// <summary>
	/// Describes a scarcely encrypted shaim client account
	/// </summary>
	public class ShaimAccount : IComparable
	{
		private readonly Collection<ShaimProtocolInfo> _protocols = new Collection<ShaimProtocolInfo>();
		private readonly Collection<ShaimStatusMessage> statusMessages = new Collection<ShaimStatusMessage>();
		private readonly Core shaimCore;
		private string accountName;
		private string accountPassword;
		private ShaimStatusMessage activeStatusMessage;
		private bool isAutoStart;
		private string _userinfo;
		/// <summary>
		/// Create a new <see cref="ShaimAccount"/>
		/// </summary>
		/// <param name="accountName">The account name of the new ShaimAccount</param>
		/// <param name="accountPassword">The account password of the new ShaimAccount.  This is hashed by this constructor.</param>
		/// <param name="isAutoStart">Whether to autologin the new ShaimAccount on Init()</param>
		public ShaimAccount(string accountName, string accountPassword, bool isAutoStart)
			: this(Core.GetRawCore())
		{
			Name = accountName;
			IsAutoStart = isAutoStart;
			// An auto-starting account keeps the password as passed. Any other keeps
			// HashPassword's output, which IsPasswordHash can check against a typed password.
			if (isAutoStart)
				Password = accountPassword;
			else
				Password = CryptographicServices.HashPassword(accountPassword);
		}
		/// <summary>
		/// Internal constructor used by the Core
		/// </summary>
		/// <param name="core">The Shaim core that created this ShaimAccount</param>
		internal ShaimAccount(Core core)
		{
			// Accounts made by the core start with no name, password, protocols or status
			// messages.
			shaimCore = core;
		}
		/// <summary>
		/// The currently active status message for this account.  Can be null, in which case the protocol plugin should behave
		/// as if the value is doesn't mean anything.  i.e., don't be away.
		/// </summary>
		public ShaimStatusMessage ActiveMessage
		{
			get { return activeStatusMessage; }
			set
			{
				// Setting the same message again updates no plugin and raises no event.
				if (value == activeStatusMessage) return; // No action if we're already in that state
				activeStatusMessage = value;
				if (activeStatusMessage == null)
				{
					// Protocols with no plugin, or whose plugin has no away support, are skipped.
					foreach (ShaimProtocolInfo cpi in Protocols)
						if (cpi.Plugin != null && cpi.Plugin is IAwayMessagePlugin)
							((IAwayMessagePlugin) cpi.Plugin).RemoveAwayMessage();
				}
				else
				{
					foreach (ShaimProtocolInfo cpi in Protocols)
						if (cpi.Plugin != null && cpi.Plugin is IAwayMessagePlugin)
							((IAwayMessagePlugin) cpi.Plugin).SetAwayMessage(activeStatusMessage.Message);
				}
				// Someone else changed it, so raise an event
				shaimCore.OnAvailableStatusChanged(activeStatusMessage);
			}
		}
		/// <summary>
		/// The account name as tracked by the core
		/// </summary>
		public string Name
		{
			get { return accountName; }
			set { accountName = value; }
		}
		/// <summary>
		/// The account password as tracked by the core
		/// </summary>
		internal string Password
		{
			get { return accountPassword; }
			set { accountPassword = value; }
		}
		/// <summary>
		/// Whether this account will autologin on Init()
		/// </summary>
		public bool IsAutoStart
		{
			get { return isAutoStart; }
			set { isAutoStart = value; }
		}
		/// <summary>
		/// Get a list of the <see cref="ShaimProtocolInfo"/> objects for this ShaimAccount
		/// </summary>
		public Collection<ShaimProtocolInfo> Protocols
		{
			get { return _protocols; }
		}
		/// <summary>
		/// Get a list of the <see cref="ShaimStatusMessage"/> objects for this ShaimAccount
		/// </summary>
		public Collection<ShaimStatusMessage> StatusMessages
		{
			get { return statusMessages; }
		}
		/// <summary>
		/// Extended user info set by the plugin
		/// </summary>
		public string UserInfo
		{
			get { return _userinfo; }
			set { _userinfo = value; }
		}
		/// <summary>
		/// Comparer that compares two ShaimAccount objects by their name
		/// </summary>
		/// <param name="obj">The object to compare to</param>
		/// <returns>Int indicating equality</returns>
		public int CompareTo(object obj)
		{
			// Anything that is not a ShaimAccount, null included, compares as -1 and so is never
			// Equal. Name must be non-null here and in GetHashCode.
			int retVal = -1;
			ShaimAccount aobj = obj as ShaimAccount;
			if (aobj != null)
				retVal = Name.CompareTo(aobj.Name);
			return retVal;
		}
		public override bool Equals(object obj)
		{
			// Equality is by Name only, ignoring password and protocols, which matches
			// GetHashCode.
			return CompareTo(obj) == 0;
		}
		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}
	}
}
