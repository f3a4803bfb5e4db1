using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Controls;

using renvevio.shaim;

namespace DefaultUI {
	/// <summary>
	/// Implementation of TreeView.TreeViewItem representing a colleciton of meta-contacts,
	/// specifically the entries of the contact list buddy list.
	/// </summary>
	public class ContactGroupView : TreeViewItem {
		ContactGroup buddylist;

		/// <summary>
		/// Constructor.
		/// </summary>
		public ContactGroupView(ContactGroup list)
			: base() {

			buddylist = list;

			LoadContacts();
		}

		/// <summary>
		/// Loads children contact cells into the UI.
		/// </summary>
		public void LoadContacts() {
			ContactMetaView contactItem;
			Stopwatch watch;
			int localCount;
			TimeSpan span;

			// Clearing first means a repeated call rebuilds the children instead of adding a
			// second copy of each contact.
			Items.Clear();
			watch = Stopwatch.StartNew();
			localCount = buddylist.Contacts.Count;
			foreach(MetaContact metabuddy in buddylist.Contacts) {
				contactItem = new ContactMetaView(metabuddy);
				Items.Add(contactItem);
			}
			watch.Stop();

			span = watch.Elapsed;
			// The timing goes only to an attached debugger.
			Debugger.Log(0, null, "Added " + localCount + " contacts in " + span.TotalMilliseconds + "ms.\n");

			// Clearing first stops repeated loads from stacking duplicate keys. Items sort by
			// online state first, then by display name.
			Items.SortDescriptions.Clear();
			Items.SortDescriptions.Add(new SortDescription("isOnline", ListSortDirection.Ascending));
			Items.SortDescriptions.Add(new SortDescription("DisplayName", ListSortDirection.Ascending));
		}
	}
}
