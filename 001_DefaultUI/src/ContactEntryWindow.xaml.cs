/*
 * Dialog for adding a contact. It fills the group and account pickers from the core. On OK it
 * checks the input in order: a non-blank screen name, a protocol that supports contact lists, and
 * a chosen group. It then checks whether the contact is already listed and asks the protocol
 * plugin to add it. The window position is restored on construction and saved on closing under the
 * same key.
 */
using renvevio.shaim;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DefaultUI
{
	/// <summary>
	/// Interaction logic for ContactEntryWindow.xaml
	/// </summary>
	partial class ContactEntryWindow : Window
	{
		ICore _core;

		/// <summary>
		/// Instantiates a window for adding a contact
		/// </summary>
		public ContactEntryWindow(ICore core)
		{
			this.InitializeComponent();

			this._core = core;

			DefaultUISet.LoadWindowPosition("ContactEntryWindow", this);

			Loaded += delegate { this.ScreenName.Focus(); };
			Closing += delegate { DefaultUISet.SaveWindowPosition("ContactEntryWindow", this); };
			
			GroupSelection.ItemsSource = _core.ContactList.Groups;
			AccountSelection.ItemsSource = _core.ActiveAccount.Protocols;
			
			// Preselect the first protocol and group so the OK handler normally has a selection to
			// read.
			AccountSelection.SelectedIndex = 0;
			GroupSelection.SelectedIndex = 0;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			if (ScreenName.Text.Trim() == "")
			{
				MessageBox.Show("Contact screen name cannot be blank");
				ScreenName.Focus();
				return;
			}

			ShaimProtocolInfo protocol = (AccountSelection.SelectedItem as ShaimProtocolInfo);
			IProtocolPlugin plugin = protocol.Plugin;
			if (plugin is IContactListProtocol == false)
			{
				MessageBox.Show("The selected protocol doesn't support adding contacts");
				AccountSelection.Focus();
				return;
			}

			ContactGroup selectedGroup = (GroupSelection.SelectedItem as ContactGroup);
			if (selectedGroup == null)
			{
				MessageBox.Show("Please select a group to which to add the contact");
				GroupSelection.Focus();
				return;
			}

			// The lookup uses the protocol's formatted username, the same form later passed to
			// AddContact, so the check and the add agree on one form of the name.
			List<ShaimContact> contacts = _core.ContactList.GetFullContacts(plugin, plugin.UsernameFormatter(ScreenName.Text));
			if (contacts.Count > 0)
			{
				String listString = "";

				foreach (ShaimContact contact in contacts)
				{
					// If the contact is already in the selected group, the add stops outright.
					// Membership in other groups only builds the list shown in the prompt.
					if (contact.Group == selectedGroup)
					{
						MessageBox.Show(String.Format("{0} already exists in group {1}", ScreenName.Text,
							selectedGroup.DisplayName));
						return;
					}
					else
					{
						listString += contact.Group.DisplayName + ", ";
					}
				}

				// Drop the trailing ", ". For example, "Friends, Work, " becomes "Friends, Work",
				// and the remaining separator makes the prompt say "groups" rather than "group".
				listString = listString.Substring(0, listString.Length - 2);
				MessageBoxResult result = MessageBox.Show(String.Format(
					"{0} already exists in group{1} {2}, do you want to add it to group {3}?",
					ScreenName.Text, (listString.IndexOf(", ") == -1 ? "" : "s"), listString, selectedGroup.DisplayName),
					"Add contact to new group", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

				if (result == MessageBoxResult.No)
				{
					ScreenName.Focus();
					return;
				}
			}

			try
			{
				(plugin as IContactListProtocol).AddContact(plugin.UsernameFormatter(ScreenName.Text),
					DisplayName.Text, selectedGroup.DisplayName);
			}
			catch (Exception ex)
			{
				// On failure the window stays open, so the user can correct the input and retry.
				MessageBox.Show("There was an error adding the contact:" +
					Environment.NewLine + ex.Message);
				return;
			}

			Close();
		}
	}
}
