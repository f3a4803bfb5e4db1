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
		ContactGroupView nullcontact;
		ContactGroupView nullblocked;
		ContactGroupView nullpending;
		ContactGroupView nullgroups;

		public ContactListWOW(ICore core)
			: base((int)ShaimButtonLocation.ContactList, core) {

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

			ColumnDefinitions = NarrowColumnDefinitions;

			nullcontact = new ContactGroupView(parent.Contacts);
			nullblocked = new ContactGroupView(parent.Blocked);
			nullpending = new ContactGroupView(parent.Pending);
			nullgroups = new ContactGroupView(parent.Groups);
		}

		public ContactGroup DisplaySpecialGroup {
			get { return (ContactGroup)this.GetValue(DisplaySpecialGroupProperty); }
			set { this.SetValue(DisplaySpecialGroupProperty, value); }
		}

		// Using a DependencyProperty as the backing store for DisplaySpecialGroup.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty DisplaySpecialGroupProperty =
			DependencyProperty.Register("DisplaySpecialGroup", typeof(ContactGroup), typeof(ContactListWOW), new FrameworkPropertyMetadata(null));

		public void LoadContacts() {
			if(ContactListTree.Items.Contains(nullcontact)) {
				ContactListTree.Items.Remove(nullcontact);
			}
			if(ContactListTree.Items.Contains(nullblocked)) {
				ContactListTree.Items.Remove(nullblocked);
			}
			if(ContactListTree.Items.Contains(nullpending)) {
				ContactListTree.Items.Remove(nullpending);
			}
			if(ContactListTree.Items.Contains(nullgroups)) {
				ContactListTree.Items.Remove(nullgroups);
			}
			try {
				// the views of the groups loaded before go too
				ContactListTree.Items.Clear();
				if(DisplaySpecialGroup == parent.Contacts) {
					nullcontact.LoadContacts();
					ContactListTree.Items.Add(nullcontact);
				} else if(DisplaySpecialGroup == parent.Blocked) {
					nullblocked.LoadContacts();
					ContactListTree.Items.Add(nullblocked);
				} else if(DisplaySpecialGroup == parent.Pending) {
					nullpending.LoadContacts();
					ContactListTree.Items.Add(nullpending);
				} else if(DisplaySpecialGroup == parent.Groups) {
					nullgroups.LoadContacts();
					ContactListTree.Items.Add(nullgroups);
				} else {
					foreach(ContactGroup contactGroup in core.ContactList.Groups) {
						ContactGroupView tempgroup = new ContactGroupView(contactGroup);
						ContactListTree.Items.Add(tempgroup);
					}
				}
			} catch(Exception ex1) {
				parent.LogMessage(this, ShaimLogLevel.Error, "Error on ContactListWOW.LoadContacts(): " + ex1.Message);
				parent.LogMessage(this, ShaimLogLevel.Debug, "Stack trace follows:\n" + ex1.StackTrace);
			}
		}
	}
}
