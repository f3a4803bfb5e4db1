using System;
using System.Reflection;
using System.Windows;

using renvevio.shaim;

namespace DefaultUI {
	/// <summary>
	/// The members the contact lists proxy to: every list but the root one has the root list as its parent.
	/// </summary>
	public partial class IContactList {
		/// <summary>
		/// The shared root list is created by the first derived list, with instance 0.
		/// </summary>
		static IContactList root;

		/// <summary>
		/// The blank picture of a contact without one, also the notification icon.
		/// </summary>
		internal static readonly Uri BlankIcon = new Uri("pack://application:,,,/DefaultUI;component/Resources/icons/web_outline.ico", UriKind.Absolute);

		readonly ContactGroup contacts = new ContactGroup("Contacts");
		readonly ContactGroup blocked = new ContactGroup("Blocked");
		readonly ContactGroup pending = new ContactGroup("Pending");
		readonly ContactGroup groups = new ContactGroup("Groups");

		/// <summary>
		/// IContactList has no XAML of its own: this joins the list to the root list and loads the XAML of
		/// the window class being built (ContactListView and ContactListWOW leave that to here).
		/// </summary>
		private void InitializeComponent() {
			if(GetType() == typeof(IContactList)) {
				return;
			}
			if(root == null) {
				root = new IContactList(0, core);
			}
			parent = root;
			MethodInfo load = GetType().GetMethod("InitializeComponent");
			if(load != null) {
				load.Invoke(this, null);
			}
		}

		/// <summary>
		/// The root list shows nothing itself; the views load their own contacts.
		/// </summary>
		public void LoadContacts() {
		}

		/// <summary>
		/// The special groups a view can show instead of the contact list's groups.
		/// </summary>
		public ContactGroup Contacts { get { return contacts; } }
		public ContactGroup Blocked { get { return blocked; } }
		public ContactGroup Pending { get { return pending; } }
		public ContactGroup Groups { get { return groups; } }

		/// <summary>
		/// The picture of the first contact that has one, else the blank placeholder.
		/// </summary>
		public Uri GetPreferredBuddyIcon(MetaContact contact) {
			// Buddies are tried in the order of contact.Contacts; empty or non-absolute paths are
			// skipped.
			foreach(ShaimContact buddy in contact.Contacts) {
				Uri icon;
				if(!string.IsNullOrEmpty(buddy.Info.IconPath) && Uri.TryCreate(buddy.Info.IconPath, UriKind.Absolute, out icon)) {
					return icon;
				}
			}
			// This is also the result for a contact with no buddies.
			return BlankIcon;
		}

		public void StartConversation(MetaContact contact) {
			// A null contact is ignored.
			if(contact != null) {
				DefaultUISet.MessageManager.ShowConversation(contact);
			}
		}

		public void LogMessage(object sender, ShaimLogLevel level, string message) {
			// The message is prefixed with the sender's type name, e.g. "ContactListView: text";
			// sender must not be null.
			core.LogMessage(DefaultUISet.Ref, level, "{0}: {1}", sender.GetType().Name, message);
		}
	}
}
