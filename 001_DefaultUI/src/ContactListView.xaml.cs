using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using renvevio.shaim;

namespace DefaultUI {
	/// <summary>
	/// Implementation of IContactList representing the Buddy List. The default
	/// skin associated with DefaultUI is optimized around this UI element.
	/// </summary>
	public partial class ContactListView : IContactList {
		ContactGroupView nullcontact;
		ContactGroupView nullblocked;
		ContactGroupView nullpending;
		ContactGroupView nullgroups;

		/// <summary>
		/// Constructor, standard.
		/// </summary>
		/// <param name="core">Backing Shaim core object.</param>
		public ContactListView(ICore core)
			: base((int)ShaimButtonLocation.ContactList, core) {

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
			DependencyProperty.Register("DisplaySpecialGroup", typeof(ContactGroup), typeof(ContactListView), new UIPropertyMetadata(null));

		/// <summary>
		/// Forces the contact list to repopulate on screen.
		/// </summary>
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
