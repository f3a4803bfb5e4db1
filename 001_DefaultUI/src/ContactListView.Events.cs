/*
 * Runs the contact list window. On Loaded it builds the tray icon, applies the ContactList
 * settings and hands the core and its contact list to ContactListTree. The tree's meta contact and
 * group events then become conversations, contact cards, input boxes and protocol calls.
 * Connection errors arrive through ShowError and ClearError, are kept one per protocol plugin in
 * errors, and are summed up in ErrorPanel. The menu handlers open the dialogs or call the core
 * directly. Closing the window either minimises it or shuts the core down, depending on
 * MinimizeOnClose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

using renvevio.shaim;
using renvevio.shaim.Utils;

namespace DefaultUI {
	/// <summary>
	/// The contact list window: the core's contact list in a ContactsView, the menus that open the
	/// dialogs, the connection errors, and the ContactList preferences.
	/// </summary>
	public partial class ContactListView {
		/// <summary>
		/// Category under which every setting of this window is loaded, and the only
		/// PreferencesUpdated category that makes the window reread them.
		/// </summary>
		const string SETTINGS = "ContactList";

		/// <summary>
		/// Holds at most one entry per protocol plugin, because ShowError removes a plugin's old
		/// entry before adding the new one. The same list instance is handed to
		/// ProtocolErrorWindow.
		/// </summary>
		readonly List<SigninError> errors = new List<SigninError>();
		System.Windows.Forms.NotifyIcon notifyIcon;

		private void ContactListView_Loaded(object sender, RoutedEventArgs e) {
			// The tray icon must exist before ReadPreferences runs, since ReadPreferences sets its
			// Visible flag. Double-clicking it is the way back to a window that was hidden from
			// the taskbar.
			notifyIcon = new System.Windows.Forms.NotifyIcon();
			notifyIcon.Icon = new System.Drawing.Icon(Application.GetResourceStream(BlankIcon).Stream);
			notifyIcon.Text = "Shaim";
			notifyIcon.DoubleClick += delegate { ShowElement(); };

			ReadPreferences();
			ContactListTree.Core = core;
			ContactListTree.ContactList = core.ContactList;
			ContactListTree.MetaContactEvent += ContactListTree_MetaContactEvent;
			ContactListTree.ContactGroupEvent += ContactListTree_ContactGroupEvent;
			ErrorPanel.ErrorDisplayLink.Click += ErrorDisplayLink_Click;
			// Unsubscribed again in ContactListView_Closed, so the core stops calling into the
			// closed window.
			core.PreferencesUpdated += core_PreferencesUpdated;
		}

		private void ContactListView_Closing(object sender, CancelEventArgs e) {
			// MinimizeOnClose defaults to true. The close is then cancelled and the window only
			// minimised; when it is also out of the taskbar it is hidden, which leaves the tray
			// icon as the only way back.
			if(core.LoadSetting(SETTINGS, "MinimizeOnClose", true)) {
				e.Cancel = true;
				WindowState = WindowState.Minimized;
				if(!ShowInTaskbar) {
					Hide();
				}
			}
		}

		private void ContactListView_Closed(object sender, EventArgs e) {
			core.PreferencesUpdated -= core_PreferencesUpdated;
			// Disposing the NotifyIcon takes it out of the notification area together with the
			// window.
			notifyIcon.Dispose();
			// Reaching Closed means Closing did not cancel, so closing this window ends the whole
			// program.
			core.Shutdown(null);
		}

		private void core_PreferencesUpdated(object sender, PreferencesUpdatedEventArgs e) {
			if(e.Category == SETTINGS) {
				// ReadPreferences touches controls, so it is queued on this window's dispatcher
				// instead of running on the thread that raised the event. Changes in other
				// categories are ignored.
				Dispatcher.BeginInvoke(DispatcherPriority.Normal, new AnonInvoker(ReadPreferences));
			}
		}

		/// <summary>
		/// Applies the settings of the contact list preference page and the list sorting window.
		/// </summary>
		private void ReadPreferences() {
			ContactListTree.ShowOfflineContacts = core.LoadSetting(SETTINGS, "ShowOfflineContacts", false);
			ContactListTree.ShowEmptyGroups = core.LoadSetting(SETTINGS, "ShowEmptyGroups", false);
			ContactListTree.UseOfflineGroup = core.LoadSetting(SETTINGS, "UseOfflineGroup", false);
			// The stored name is matched case-insensitively, and "None" is used when nothing is
			// stored. A name that is no member of MetaContactSorting makes Enum.Parse throw
			// ArgumentException.
			ContactListTree.MetacontactSorting = (MetaContactSorting)Enum.Parse(typeof(MetaContactSorting), core.LoadSetting(SETTINGS, "Sorting", "None"), true);
			// Closing also depends on this flag: it decides whether a minimised window is hidden
			// as well.
			ShowInTaskbar = core.LoadSetting(SETTINGS, "InTaskbar", true);
			notifyIcon.Visible = core.LoadSetting(SETTINGS, "ShowIcon", true);
			bool showErrors = core.LoadSetting(SETTINGS, "ShowErrors", false);
			// Expanded is written only when it differs from the stored setting.
			if(ErrorPanel.Expanded != showErrors) {
				ErrorPanel.Expanded = showErrors;
			}
		}

		#region Contacts and groups
		private void ContactListTree_MetaContactEvent(MetaContact item, MetaContactEventArgs e) {
			switch(e.EventType) {
				case MetaContactEventType.Activate:
					StartConversation(item);
					break;
				case MetaContactEventType.RaiseContactCard:
					// The card window shows whatever meta contact is its DataContext, so
					// DataContext must be set before ShowElement to switch the card to this
					// contact.
					ContactCardWindow card = DefaultUISet.ContactCardWindow;
					card.DataContext = item;
					card.ShowElement();
					break;
				case MetaContactEventType.RenameContact:
					// InputBox returns an empty string on Cancel, so the Trim check below skips
					// both a cancelled and a blank rename.
					string name = Microsoft.VisualBasic.Interaction.InputBox("New name for " + item.DisplayName + ":", "Rename Contact", item.DisplayName);
					if(name.Trim().Length > 0) {
						item.DisplayName = name;
						// The name is also sent as an alias to each member contact whose protocol
						// implements IContactListProtocol. The contact list is then saved once.
						foreach(ShaimContact contact in item.Contacts) {
							if(contact.Protocol is IContactListProtocol) {
								(contact.Protocol as IContactListProtocol).SetAlias(contact, name);
							}
						}
						core.ContactList.Save();
					}
					break;
				case MetaContactEventType.DeleteContact:
					if(MessageBox.Show(this, "Remove " + item.DisplayName + " from your contact list?", "Delete Contact", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
						// Iterates a copy of the contacts, so the loop stays valid if removing a
						// contact changes item.Contacts.
						foreach(ShaimContact contact in new List<ShaimContact>(item.Contacts)) {
							if(contact.Protocol is IContactListProtocol) {
								(contact.Protocol as IContactListProtocol).RemoveContact(contact);
							}
						}
					}
					break;
			}
		}

		private void ContactListTree_ContactGroupEvent(ContactGroup item, ContactGroupEventArgs e) {
			if(e.EventType == ContactGroupEventType.AddContact) {
				// Preselects the clicked group in the new contact dialog.
				ContactEntryWindow entry = new ContactEntryWindow(core);
				entry.GroupSelection.SelectedItem = item;
				entry.Show();
			} else if(e.EventType == ContactGroupEventType.RenameGroup) {
				string name = Microsoft.VisualBasic.Interaction.InputBox("New name for the group " + item.DisplayName + ":", "Rename Group", item.DisplayName);
				// Nothing happens without an active account. The group's old display name
				// identifies it to each IContactListProtocol plugin of that account.
				if(name.Trim().Length > 0 && core.ActiveAccount != null) {
					foreach(ShaimProtocolInfo protocol in core.ActiveAccount.Protocols) {
						if(protocol.Plugin is IContactListProtocol) {
							(protocol.Plugin as IContactListProtocol).RenameGroup(item.DisplayName, name);
						}
					}
				}
			}
		}
		#endregion

		#region Connection errors
		/// <summary>
		/// Lists a protocol's connection error in the error panel above the contacts.
		/// </summary>
		internal void ShowError(IProtocolPlugin plugin, ShaimProtocolError error) {
			// Replaces rather than adds. For example, plugins A and B fail, then A fails again:
			// the list still holds 2 entries, with A's newest error.
			errors.RemoveAll(se => se.Plugin == plugin);
			errors.Add(new SigninError(plugin, error));
			UpdateErrorPanel();
		}

		/// <summary>
		/// A protocol has connected: its error goes.
		/// </summary>
		internal void ClearError(IProtocolPlugin plugin) {
			errors.RemoveAll(se => se.Plugin == plugin);
			UpdateErrorPanel();
		}

		private void UpdateErrorPanel() {
			ErrorPanel.ErrorDisplayLink.Inlines.Clear();
			// For example, one error reads "1 connection error" and three read "3 connection
			// errors". At zero the text is still written, but the panel collapses.
			ErrorPanel.ErrorDisplayLink.Inlines.Add(new Run(errors.Count == 1 ? "1 connection error" : errors.Count + " connection errors"));
			ErrorPanel.Visibility = errors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		private void ErrorDisplayLink_Click(object sender, RoutedEventArgs e) {
			ProtocolErrorWindow window = new ProtocolErrorWindow(core, errors);
			window.Owner = this;
			window.Show();
		}
		#endregion

		#region Menus
		private void ShaimMenu_SubmenuOpened(object sender, RoutedEventArgs e) {
			// Rechecked each time the menu opens: these entries are enabled only while the core
			// has an active account.
			SignOutMenu.IsEnabled = AwayMenu.IsEnabled = BackMenu.IsEnabled = UserInfoMenu.IsEnabled = core.ActiveAccount != null;
		}

		private void SignInMenu_SubmenuOpened(object sender, RoutedEventArgs e) {
			// SubmenuOpened is a bubbling routed event, so it also arrives when a nested submenu
			// opens. Only the sign-in menu's own opening rebuilds the list.
			if(e.OriginalSource != SignInMenu) {
				return;
			}
			// Rebuilt from core.GetAccountList on every opening. Each item carries its account in
			// Tag, where SignInAccount_Click reads it.
			SignInMenu.Items.Clear();
			foreach(ShaimAccount account in core.GetAccountList()) {
				MenuItem item = new MenuItem();
				item.Header = account.Name;
				item.Tag = account;
				item.Click += SignInAccount_Click;
				SignInMenu.Items.Add(item);
			}
			// A disabled placeholder keeps the submenu from opening empty.
			if(SignInMenu.Items.Count == 0) {
				SignInMenu.Items.Add(new MenuItem { Header = "(no accounts)", IsEnabled = false });
			}
		}

		private void SignInAccount_Click(object sender, RoutedEventArgs e) {
			ShaimAccount account = (sender as MenuItem).Tag as ShaimAccount;
			PasswordPromptWindow prompt = new PasswordPromptWindow();
			prompt.Title = account.Name;
			prompt.Owner = this;
			// ShowDialog returns true only when the prompt was confirmed. A BadPasswordException
			// from SignIn is shown using the AccountConfigBadPassword resource text.
			if(prompt.ShowDialog() == true) {
				try {
					core.SignIn(account, prompt.EnteredPassword);
				} catch(BadPasswordException) {
					MessageBox.Show(this, FindResource("AccountConfigBadPassword") as string, "Account Password", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		private void SignOut_Click(object sender, RoutedEventArgs e) {
			core.SignOutAll();
		}

		private void AwayMessage_Click(object sender, RoutedEventArgs e) {
			StatusMessageEditor editor = new StatusMessageEditor(core);
			editor.SetMessageOnClose = true;
			editor.Owner = this;
			editor.Show();
		}

		private void Back_Click(object sender, RoutedEventArgs e) {
			core.ActiveAccount.ActiveMessage = null;
		}

		private void UserInfo_Click(object sender, RoutedEventArgs e) {
			// A null UserInfo opens the editor with empty text.
			StatusMessageEditor editor = new StatusMessageEditor(core, core.ActiveAccount.UserInfo ?? "");
			editor.Owner = this;
			editor.Show();
		}

		private void Preferences_Click(object sender, RoutedEventArgs e) {
			DefaultUISet.Ref.ShowObject(renvevio.shaim.UIElement.Preferences);
		}

		private void Exit_Click(object sender, RoutedEventArgs e) {
			core.Shutdown(null);
		}

		private void ContactsMenu_SubmenuOpened(object sender, RoutedEventArgs e) {
			// Every item is enabled or disabled by core.IsSignedIn each time the menu opens.
			foreach(object item in ContactsMenu.Items) {
				(item as MenuItem).IsEnabled = core.IsSignedIn;
			}
		}

		private void ItemEntry_Click(object sender, RoutedEventArgs e) {
			// Each item's Tag names an EntryWindowPurpose member (ChatRoom, Conversation or
			// Group). Enum.Parse is called without ignoreCase, so the case must match.
			EntryWindowPurpose purpose = (EntryWindowPurpose)Enum.Parse(typeof(EntryWindowPurpose), (sender as MenuItem).Tag as string);
			ItemEntryWindow entry = new ItemEntryWindow(core, purpose);
			entry.Owner = this;
			entry.Show();
		}

		private void AddContact_Click(object sender, RoutedEventArgs e) {
			ContactEntryWindow entry = new ContactEntryWindow(core);
			entry.Owner = this;
			entry.Show();
		}
		#endregion
	}
}
