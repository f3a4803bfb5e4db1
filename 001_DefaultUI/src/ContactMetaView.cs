using System.Windows;
using System.Windows.Controls;

using renvevio.shaim;

namespace DefaultUI {
	/// <summary>
	/// Implementation of TreeView.TreeViewItem representing a MetaContact.
	/// </summary>
	public class ContactMetaView : TreeViewItem {
		/// <summary>
		/// Emum of aggregate online status protocols. Used to notify the
		/// parent UI skin about presence status.
		/// </summary>
		public enum OnlineProtocols {
			/// <summary>
			/// No MetaBuddy instances, no underlying Buddies online. Don't show.
			/// </summary>
			Offline,
			/// <summary>
			/// One or more Buddy online who can't display any information.
			/// </summary>
			None,
			/// <summary>
			/// One or more Buddy online who can only display away state.
			/// </summary>
			Simple,
			/// <summary>
			/// One or more Buddy online who can display away and leisure state.
			/// </summary>
			Leisure
		}

		MetaContact metacontact;
		ShaimContact primarybuddy;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="contact">Input MetaContact to build from.</param>
		public ContactMetaView(MetaContact contact)
			: base() {
			metacontact = contact;
			// The meta-contact must hold at least one contact. The first one is the buddy whose
			// Name is paired with the display name.
			primarybuddy = contact.Contacts[0];
			// FindResource throws if the key is missing. "as" yields null if the resource is not a
			// Style.
			ItemContainerStyle = Application.Current.FindResource("ContactMetaStyle") as Style;
		}

		/// <summary>
		/// MetaContact DisplayName, formatted in Shaim standard.
		/// </summary>
		public ContactName DisplayName {
			// A new ContactName is built on every read, so it follows later renames.
			// ContactGroupView sorts on this property.
			get { return new ContactName(metacontact.DisplayName, primarybuddy.Name); }
		}
	}
}
