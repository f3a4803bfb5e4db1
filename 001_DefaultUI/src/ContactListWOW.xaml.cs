/*
 * Builds a contact list window whose columns come in a narrow and a wide layout, and which shows
 * either one special contact group or every group of the core's contact list. The constructor sets
 * up both column layouts, starts with the narrow one, and creates one ContactGroupView for each of
 * parent's four special groups. Each of those views loads its contacts when it is built.
 * LoadContacts reads DisplaySpecialGroup, takes the earlier views out of ContactListTree, and then
 * either reloads the matching special view and adds it back or builds a fresh view for each core
 * group. Errors during the rebuild are logged through parent instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using renvevio.shaim;

using shaimcore = renvevio.shaim.Core;

namespace DefaultUI {
	/// <summary>
	/// Implementation of IContactList representing the Buddy List. This is a stupid
	/// and useless UI based off contact list views seen in the "WORD" skin for MSN Messenger.
	/// </summary>
	public partial class ContactListWOW : IContactList {
		ContactGroupView contactsView;
		ContactGroupView blockedView;
		ContactGroupView pendingView;
		ContactGroupView groupsView;

		public ContactListWOW(ICore core)
			: base((int)ShaimButtonLocation.ContactList, core) {

			// Narrow layout: icon columns come first, then a name column whose spec starts with
			// '*', which TextColumnDefinition marks as flipped and which also names the
			// description format. A right-aligned status text column with a minimum width of 16
			// comes last.
			IList<ColumnDefinition> ncd = new List<ColumnDefinition> {
				new IconColumnDefinition(0, 20, ColumnHeaderAlign.Left),
				new IconColumnDefinition(1, 8, ColumnHeaderAlign.Justify),
				new IconColumnDefinition(2, 8, ColumnHeaderAlign.Justify),
				new IconColumnDefinition(2, 0, ColumnHeaderAlign.Justify),
				new TextColumnDefinition("* name, description", 0, ColumnHeaderAlign.Justify) {
					CustomColumns = new List<ContactNameFormat>()
				},
				new TextColumnDefinition("login, pendingmessages, cookie, idle", 16, ColumnHeaderAlign.Right)
			};

			// Wide layout: the name column moves to second place and the description gets a text
			// column of its own.
			IList<ColumnDefinition> wcd = new List<ColumnDefinition> {
				new IconColumnDefinition(0, 20, ColumnHeaderAlign.Left),
				new TextColumnDefinition("* name", 0, ColumnHeaderAlign.Justify) {
					CustomColumns = new List<ContactNameFormat>()
				},
				new IconColumnDefinition(1, 8, ColumnHeaderAlign.Justify),
				new IconColumnDefinition(2, 8, ColumnHeaderAlign.Justify),
				new IconColumnDefinition(2, 0, ColumnHeaderAlign.Justify),
				new TextColumnDefinition("description", 0, ColumnHeaderAlign.Justify),
				new TextColumnDefinition("login, pendingmessages, cookie, idle", 16, ColumnHeaderAlign.Right)
			};
			
			NarrowColumnDefinitions = new ColumnCollection(ncd);
			WideColumnDefinitions = new ColumnCollection(wcd);

			// The narrow layout is the starting one; the wide layout is only stored here.
			ColumnDefinitions = NarrowColumnDefinitions;

			// These four views are built once and reused: LoadContacts reloads them in place
			// instead of creating new ones while DisplaySpecialGroup names a special group.
			contactsView = new ContactGroupView(parent.Contacts);
			blockedView = new ContactGroupView(parent.Blocked);
			pendingView = new ContactGroupView(parent.Pending);
			groupsView = new ContactGroupView(parent.Groups);
		}

		/// <summary>
		/// Chooses what LoadContacts shows. A value equal by reference to one of parent's four
		/// special groups shows that group alone; any other value, including null, shows every
		/// group of core.ContactList.
		/// </summary>
		public ContactGroup DisplaySpecialGroup {
			get { return (ContactGroup)this.GetValue(DisplaySpecialGroupProperty); }
			set { this.SetValue(DisplaySpecialGroupProperty, value); }
		}

		// Using a DependencyProperty as the backing store for DisplaySpecialGroup.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty DisplaySpecialGroupProperty =
			DependencyProperty.Register("DisplaySpecialGroup", typeof(ContactGroup), typeof(ContactListWOW), new FrameworkPropertyMetadata(null));

		/// <summary>
		/// Rebuilds ContactListTree from scratch, so call it again after DisplaySpecialGroup or the
		/// contact data changes.
		/// </summary>
		public void LoadContacts() {
			if(ContactListTree.Items.Contains(contactsView)) {
				ContactListTree.Items.Remove(contactsView);
			}
			if(ContactListTree.Items.Contains(blockedView)) {
				ContactListTree.Items.Remove(blockedView);
			}
			if(ContactListTree.Items.Contains(pendingView)) {
				ContactListTree.Items.Remove(pendingView);
			}
			if(ContactListTree.Items.Contains(groupsView)) {
				ContactListTree.Items.Remove(groupsView);
			}
			try {
				// the views of the groups loaded before go too
				ContactListTree.Items.Clear();
				if(DisplaySpecialGroup == parent.Contacts) {
					contactsView.LoadContacts();
					ContactListTree.Items.Add(contactsView);
				} else if(DisplaySpecialGroup == parent.Blocked) {
					blockedView.LoadContacts();
					ContactListTree.Items.Add(blockedView);
				} else if(DisplaySpecialGroup == parent.Pending) {
					pendingView.LoadContacts();
					ContactListTree.Items.Add(pendingView);
				} else if(DisplaySpecialGroup == parent.Groups) {
					groupsView.LoadContacts();
					ContactListTree.Items.Add(groupsView);
				} else {
					// No special group matched, so each core group gets a new ContactGroupView,
					// which loads and sorts its contacts in its constructor. These views are not
					// kept between calls.
					foreach(ContactGroup contactGroup in core.ContactList.Groups) {
						ContactGroupView tempgroup = new ContactGroupView(contactGroup);
						ContactListTree.Items.Add(tempgroup);
					}
				}
			} catch(Exception ex1) {
				// The exception is swallowed after its message is logged at Error and its stack
				// trace at Debug, leaving the tree as far as it had been rebuilt.
				parent.LogMessage(this, ShaimLogLevel.Error, "Error on ContactListWOW.LoadContacts(): " + ex1.Message);
				parent.LogMessage(this, ShaimLogLevel.Debug, "Stack trace follows:\n" + ex1.StackTrace);
			}
		}
	}
}
