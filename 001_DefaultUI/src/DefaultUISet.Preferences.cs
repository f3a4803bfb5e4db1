using System;
using System.Collections.Generic;

using renvevio.shaim;

namespace DefaultUI {
	/// <summary>
	/// The preferences the UI set's preference screen edits.
	/// </summary>
	public partial class DefaultUISet {
		private const string CONVERSATIONS = "Conversations";

		/// <summary>
		/// The default panel size is 362 by 400.
		/// </summary>
		private double preferencesWindowX = 362.0;
		private double preferencesWindowY = 400.0;

		/// <summary>
		/// The size of the preference screen's panels.
		/// </summary>
		public double PreferencesWindowX {
			get { return preferencesWindowX; }
			set { preferencesWindowX = value; }
		}

		public double PreferencesWindowY {
			get { return preferencesWindowY; }
			set { preferencesWindowY = value; }
		}

		/// <summary>
		/// The skin files of the Skins/SkinList setting.
		/// </summary>
		public List<Skin> UISkins {
			get {
				List<Skin> skins = new List<Skin>();
				// A comma-separated list of files. Empty entries are dropped and entries are not
				// trimmed, so "a,,b" gives two skins and "a, b" gives " b".
				foreach(string file in shaimCore.LoadSetting("Skins", "SkinList", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
					skins.Add(new Skin(file));
				}
				return skins;
			}
		}

		/// <summary>
		/// The skin selected in the preference screen's list; none.
		/// </summary>
		public int CurrentSkinList {
			// Always -1, so nothing is selected.
			get { return -1; }
		}

		public bool SkinAutoDetect {
			get { return shaimCore.LoadSetting("Skins", "AutoDetect", false); }
			set { shaimCore.SaveSetting("Skins", "AutoDetect", value); }
		}

		public int ContactListPostBarTextStyle {
			// Stored as a long; a value outside int range does not survive the cast back.
			get { return (int)shaimCore.LoadSetting("ContactList", "PostBarTextStyle", 0L); }
			set { shaimCore.SaveSetting("ContactList", "PostBarTextStyle", (long)value); }
		}

		public int NotifyOnOnline {
			get { return (int)shaimCore.LoadSetting("ContactList", "NotifyOnOnline", 0L); }
			set { shaimCore.SaveSetting("ContactList", "NotifyOnOnline", (long)value); }
		}

		/// <summary>
		/// DefaultUI has no update check.
		/// </summary>
		public object updateCheckDialog {
			get { return null; }
		}

		public bool SpellCheck {
			get { return shaimCore.LoadSetting(CONVERSATIONS, "SpellCheck", false); }
			set { shaimCore.SaveSetting(CONVERSATIONS, "SpellCheck", value); }
		}

		public bool ShowFormattingToolbar {
			get { return shaimCore.LoadSetting(CONVERSATIONS, "ShowFormattingToolbar", true); }
			set { shaimCore.SaveSetting(CONVERSATIONS, "ShowFormattingToolbar", value); }
		}

		public bool FlashMessageWindow {
			get { return shaimCore.LoadSetting(CONVERSATIONS, "FlashMessageWindow", true); }
			set { shaimCore.SaveSetting(CONVERSATIONS, "FlashMessageWindow", value); }
		}

		public string TimeStampFormat {
			get { return shaimCore.LoadSetting(CONVERSATIONS, "TimeStampFormat", "No timestamps"); }
			set { shaimCore.SaveSetting(CONVERSATIONS, "TimeStampFormat", value); }
		}

		/// <summary>
		/// Where the conversation tabs stand: top, bottom, left, right (MessageWindow.SetTabPosition).
		/// </summary>
		public double TabPosition {
			// Kept under "Conversation", a different section from CONVERSATIONS. Stored as a long,
			// so the setter truncates: 2.7 is saved as 2.
			get { return shaimCore.LoadSetting("Conversation", "TabPosition", 0L); }
			set { shaimCore.SaveSetting("Conversation", "TabPosition", (long)value); }
		}
	}
}
