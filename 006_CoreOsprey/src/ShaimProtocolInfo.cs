using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using renvevio.shaim.Services;
namespace renvevio.shaim
{
	/// <summary>
	/// Describes an individually encrypted shaim protocol configuration
	/// </summary>
	public class ShaimProtocolInfo : IComparable
	{
		private readonly string _username;
		private string password;
		private readonly SortedList<string, string> _options = new SortedList<string, string>();
		private string _buddyiconpath;
		private bool _checkemail;
		private readonly ShaimProtocolPluginInfo _plugininfo;
		private IProtocolPlugin _plugin;
		private ShaimAccount parent;
		private readonly List<ShaimConfigPrompt> protocolConfig = new List<ShaimConfigPrompt>();
		/// <summary>
		/// username and plugininfo, with a non-null PluginInfo.Path, are needed by CompareTo,
		/// Equals and GetHashCode, which use them unguarded.
		/// </summary>
		public ShaimProtocolInfo(ShaimAccount parent, string username, ShaimProtocolPluginInfo plugininfo)
		{
			this.parent = parent;
			_username = username;
			_plugininfo = plugininfo;
		}
		/// <summary>
		/// Gets the password of this protocol for the given account password
		/// </summary>
		/// <param name="accountPassword">The password of the ShaimAccount that contains this ShaimProtocolInfo</param>
		/// <returns>The cleartext password of this ShaimProtocolInfo</returns>
		/// <exception cref="AccessViolationException">If the calling assembly is not the protocol plugin that created this object</exception>
		public string ReadCleartextPassword(string accountPassword)
		{
			// Checks the immediate caller's full assembly name against PluginInfo.Base. Any other
			// assembly gets AccessViolationException before any decryption runs.
			Assembly caller = Assembly.GetCallingAssembly();
			if (caller.FullName != PluginInfo.Base.FullName)
				throw new AccessViolationException("Only the protocol plugin belonging to this object can access the cleartext password");
			return CryptographicServices.DecryptPassword(password, accountPassword);
		}
		/// <summary>
		/// Core event handler for saving settings from the UI
		/// </summary>
		/// <param name="settings">The UI etc</param>
		public void SaveProtocolSettings(ReadOnlyCollection<ShaimConfigPrompt> settings)
		{
			// Each prompt overwrites its own key. Keys absent from settings keep their old values,
			// and a null collection throws.
			foreach (ShaimConfigPrompt cfprompt in settings)
			{
				string option = cfprompt.PluginOption.PreferenceKey;
				Type prompttype = cfprompt.GetType();
				// Matches exact types, so subclasses and other prompt kinds are skipped and their
				// options left unchanged. Booleans are stored as "Yes" or "No".
				if (prompttype == typeof (ShaimConfigBoolPrompt))
					Options[option] = ((ShaimConfigBoolPrompt) cfprompt).Value ? "Yes" : "No";
				else if (prompttype == typeof (ShaimConfigLongPrompt))
					Options[option] = ((ShaimConfigLongPrompt) cfprompt).Value.ToString();
				else if (prompttype == typeof (ShaimConfigStringPrompt))
					Options[option] = ((ShaimConfigStringPrompt) cfprompt).Value;
			}
		}
		/// <summary>
		/// Contains information about the plugin for this protocol
		/// </summary>
		public ShaimProtocolPluginInfo PluginInfo
		{
			get { return _plugininfo; }
		}
		/// <summary>
		/// Get or set the <see cref="ShaimAccount"/> that owns this <see cref="ShaimProtocolInfo"/>
		/// </summary>
		public ShaimAccount Parent
		{
			get { return parent; }
			internal set { parent = value; }
		}
		/// <summary>
		/// The stored option values of this protocol, by preference key
		/// </summary>
		internal SortedList<string, string> Options
		{
			get { return _options; }
		}
		/// <summary>
		/// The username for the protocol login
		/// </summary>
		public string Username
		{
			get { return _username; }
		}
		/// <summary>
		/// The password for protocol login
		/// </summary>
		internal string Password
		{
			// Never returns null. Assigning null is ignored, so once set the password can be
			// replaced but not cleared to null.
			get { return password ?? ""; }
			set { if (value != null) password = value; }
		}
		/// <summary>
		/// Whether this protocol session should check email
		/// </summary>
		public bool CheckEmail
		{
			get { return _checkemail; }
			set { _checkemail = value; }
		}
		/// <summary>
		/// The path of the locally stored buddy icon
		/// </summary>
		public string ContactIconPath
		{
			get { return _buddyiconpath; }
			set { _buddyiconpath = value; }
		}
		/// <summary>
		/// The <see cref="IProtocolPlugin"/> that this ShaimProtocolInfo logs in
		/// </summary>
		public IProtocolPlugin Plugin
		{
			get { return _plugin; }
			internal set { _plugin = value; }
		}
		public List<ShaimConfigPrompt> Configuration
		{
			get { return protocolConfig; }
		}
		/// <summary>
		/// Orders by plugin path, then by username. A null or non-ShaimProtocolInfo argument always
		/// gives -1. For example, the same path with "alice" against "bob" gives a negative result.
		/// </summary>
		public int CompareTo(object obj)
		{
			ShaimProtocolInfo spp = obj as ShaimProtocolInfo;
			int retVal = -1;
			if (spp != null)
			{
				retVal = PluginInfo.Path.CompareTo(spp.PluginInfo.Path);
				if (retVal == 0)
					retVal = Username.CompareTo(spp.Username);
			}
			return retVal;
		}
		public override bool Equals(object obj)
		{
			// Two instances are equal when both path and username compare as equal, whatever their
			// passwords or options.
			return CompareTo(obj) == 0;
		}
		public override int GetHashCode()
		{
			// Hashes the username followed by the path, the same two fields Equals relies on.
			return (Username + PluginInfo.Path).GetHashCode();
		}
	}
}
