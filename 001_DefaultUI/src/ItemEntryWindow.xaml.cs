/*
 * One entry window with three purposes, chosen at construction: joining a chat room, starting a
 * conversation or creating a group. SetupForPurpose sets the title and labels, and OK runs the
 * matching action on the protocol selected in ProtocolList. Joining a chat is asynchronous. The
 * window subscribes to the core's chat-room-created event, shows a connecting message while it
 * waits, and closes once the matching room appears.
 */
using renvevio.shaim;
using renvevio.shaim.Utils;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DefaultUI
{
	/// <summary>
	/// Interaction logic for ItemEntryWindow.xaml
	/// </summary>
	partial class ItemEntryWindow : Window
	{
		private readonly ICore shaimCore;
		private readonly EntryWindowPurpose entryPurpose;

		/// <summary>
		/// Instantiates a window configured for the given purpose
		/// </summary>
		public ItemEntryWindow(ICore core, EntryWindowPurpose purpose)
		{
			this.InitializeComponent();

			this.shaimCore = core;
			this.entryPurpose = purpose;

			SetupForPurpose();

			// The protocol list gets its data only when an account is active.
			if (shaimCore.ActiveAccount != null)
			{
				ProtocolList.DataContext = shaimCore.ActiveAccount;
			}

			Loaded += delegate { this.RoomName.Focus(); };
		}

		private void SetupForPurpose()
		{
			switch (entryPurpose)
			{
				case EntryWindowPurpose.ChatRoom:
					this.Title = "Join Chat Room";
					this.NameLabel.Content = "Chat room _name:";
					this.CreateJoinLabel.Content = "Join chat room on the selected _protocol:";
					break;
				case EntryWindowPurpose.Conversation:
					this.Title = "New Conversation";
					this.NameLabel.Content = "Contact's screen _name:";
					this.CreateJoinLabel.Content = "Contact through the selected _protocol:";
					break;
				case EntryWindowPurpose.Group:
					this.Title = "New Group";
					this.NameLabel.Content = "Group _name:";
					this.CreateJoinLabel.Content = "Create group on the selected _protocol:";
					break;
			}
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			switch (entryPurpose)
			{
				case EntryWindowPurpose.ChatRoom:
					SetupChatConnection();
					break;
				case EntryWindowPurpose.Conversation:
					SetupConversation();
					break;
				case EntryWindowPurpose.Group:
					CreateNewGroup();
					break;
			}
		}

		private void CreateNewGroup()
		{
			if (RoomName.Text.Trim() == "")
			{
				MessageBox.Show("Please enter a name for the new group");
				RoomName.Focus();
				return;
			}

			ShaimProtocolInfo protocol = (ProtocolList.SelectedItem as ShaimProtocolInfo);
			IProtocolPlugin plugin = protocol.Plugin;
			if (plugin is IContactListProtocol == false)
			{
				MessageBox.Show("The selected protocol doesn't support creating new groups");
				ProtocolList.Focus();
				return;
			}

			// Failures are logged through the core rather than shown, and the window closes either
			// way.
			try
			{
				(plugin as IContactListProtocol).AddGroup(RoomName.Text);
			}
			catch (Exception ex)
			{
				shaimCore.LogMessage(DefaultUISet.Ref, ShaimLogLevel.Error,
					"Couldn't add group {0}: {1}", new object[] { RoomName.Text, ex.Message });
			}

			Close();
		}

		private void SetupConversation()
		{
			if (RoomName.Text.Trim() == "")
			{
				MessageBox.Show("Please enter a screen name");
				RoomName.Focus();
				return;
			}

			IProtocolPlugin plugin = (ProtocolList.SelectedItem as ShaimProtocolInfo).Plugin;
			string username = plugin.UsernameFormatter(RoomName.Text);
			List<ShaimContact> contacts = shaimCore.ContactList.GetFullContacts(plugin, username);

			// An unknown screen name is registered as a new contact, so contacts[0] exists below.
			if (contacts.Count == 0)
			{
				contacts.Add(shaimCore.ContactList.RegisterContact(plugin, username));
			}

			// The conversation opens for the first matching contact's Parent.
			DefaultUISet.MessageManager.ShowConversation(contacts[0].Parent);

			Close();
		}

		private void SetupChatConnection()
		{
			ShaimProtocolInfo protocol = (ProtocolList.SelectedItem as ShaimProtocolInfo);
			if (protocol.Plugin is IChatProtocolPlugin == false)
			{
				MessageBox.Show("The selected protocol doesn't support chat rooms");
				ProtocolList.Focus();
				return;
			}

			if (RoomName.Text == "")
			{
				MessageBox.Show("Chat rooms must have a non-empty name");
				RoomName.Focus();
				return;
			}

			IChatProtocolPlugin chatServer = (protocol.Plugin as IChatProtocolPlugin);
			
			try
			{
				// The handler is registered before JoinChat, so a creation event raised during the
				// join is not missed.
				shaimCore.RegisterHandler(DefaultUISet.Ref,
					new ShaimChatRoomCreatedEvent.Handler(ChatRoomCreated));

				chatServer.JoinChat(RoomName.Text);

				// Lock the inputs and hide the buttons while waiting; ChatRoomCreated closes the
				// window on success.
				RoomName.IsEnabled = false;
				ProtocolList.IsEnabled = false;
				OKButton.Visibility = Visibility.Collapsed;
				CancelButton.Visibility = Visibility.Collapsed;
				ConnectingText.Visibility = Visibility.Visible;
			}
			catch (Exception)
			{
				MessageBox.Show(this, String.Format("Couldn't join chat room '{0}'",
					RoomName.Text), "Join chat room", MessageBoxButton.OK, MessageBoxImage.Warning);

				// A failed join removes the handler again. Since the inputs were not yet locked,
				// the form stays editable for another try.
				shaimCore.UnregisterHandler(
					new ShaimChatRoomCreatedEvent.Handler(ChatRoomCreated));
			}
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void ChatRoomCreated(ShaimChatRoomCreatedEvent evnt)
		{
			// The work is posted through the window's Dispatcher because it reads and changes
			// controls, which WPF allows only on their owning thread.
			AnonInvoker del = delegate
			{
				ChatRoom room = evnt.ChatRoom;
				// Rooms are matched by display name and protocol. Any other created room is
				// ignored, and the window keeps waiting.
				if (room.DisplayName == RoomName.Text && room.Protocol ==
					(ProtocolList.SelectedItem as ShaimProtocolInfo).Plugin)
				{
					DefaultUISet.MessageManager.ShowConversation(room);

					shaimCore.UnregisterHandler(
						new ShaimChatRoomCreatedEvent.Handler(ChatRoomCreated));

					Close();
				}
			};

			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, del);
		}
	}
}
