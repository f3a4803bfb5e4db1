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
		/// <summary>
		/// The four special-group views are built once and reused; LoadContacts reloads the one it
		/// shows.
		/// </summary>
		ContactGroupView contactsView;
		ContactGroupView blockedView;
		ContactGroupView pendingView;
		ContactGroupView groupsView;

		/// <summary>
		/// Constructor, standard.
		/// </summary>
		/// <param name="core">Backing Shaim core object.</param>
		public ContactListView(ICore core)
			: base((int)ShaimButtonLocation.ContactList, core) {

			contactsView = new ContactGroupView(parent.Contacts);
			blockedView = new ContactGroupView(parent.Blocked);
			pendingView = new ContactGroupView(parent.Pending);
			groupsView = new ContactGroupView(parent.Groups);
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
				// Compared by reference. Each of the four special groups shows its single view,
				// while null or any other group shows every group of core.ContactList.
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
					foreach(ContactGroup contactGroup in core.ContactList.Groups) {
						// Views for ordinary groups are made anew on each call.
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
