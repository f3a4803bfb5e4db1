/*
 * Dialog for sending an invitation: either inviting a contact into an existing chat room or
 * sending a file to a meta contact. The constructor sets up the shared fields for the chosen
 * purpose. It locks the room name or the contact name, fills the protocol list, and stores the
 * purpose that SendButton_Click later branches on. For chat rooms the typed contact name is found
 * or registered on the selected protocol; for files the chosen path is checked and sent to the
 * meta contact's member on the selected protocol. A failed check shows a message box and leaves
 * the window open; otherwise the window closes after sending.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using System.Windows.Documents;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Ink;
using renvevio.shaim;

namespace DefaultUI
{
    partial class OutgoingInviteWindow
    {
        /// <summary>
        /// Set only for file transfers; chatRoom is set only for chat invitations.
        /// </summary>
        MetaContact metaContact;
        ChatRoom chatRoom;
        ICore shaimCore;
        OutgoingInvitationType _purpose;

        public OutgoingInviteWindow(ICore core, OutgoingInvitationType purpose, MetaContact remotecontact)
        {
            this.InitializeComponent();

            this.shaimCore = core;

            if (purpose == OutgoingInvitationType.ChatRoom)
            {
                // A null or non-ChatRoom contact is rejected before any chat fields are filled.
                if (remotecontact == null || !(remotecontact is ChatRoom))
                    throw new ArgumentException("chatroom cannot be null", "chatroom");

                this.chatRoom = remotecontact as ChatRoom;

                InviteTitle.Text = "Chat Invitation";
                Description.Text = "Invite a contact to a chatroom";
                InviteNameLabel.Content = "Chat room name:";
                Grid.SetColumnSpan(InviteName, 3);
                InviteName.Text = remotecontact.DisplayName;
                InviteName.IsEnabled = false;

                ContactName.Focus();

                // Only the protocol that hosts the room is listed, and the list is disabled, so
                // the selected protocol is always the room's own.
                foreach (ShaimProtocolInfo protocolinfo in core.ActiveAccount.Protocols)
                {
                    if (protocolinfo.Plugin == chatRoom.Protocol)
                    {
                        ProtocolList.Items.Add(protocolinfo);
                        ProtocolList.SelectedIndex = 0;
                        break;
                    }
                }

                ProtocolList.IsEnabled = false;
                ProtocolSelectLabel.Content = "Invite to chat on the selected protocol:";

                BrowseButton.Visibility = Visibility.Hidden;
            }
            else if (purpose == OutgoingInvitationType.FileTransfer)
            {
                this.metaContact = remotecontact;

                InviteTitle.Text = "File Transfer";
                Description.Text = "Send a file to a contact";
                InviteNameLabel.Content = "File to transfer:";
                Grid.SetColumnSpan(InviteName, 2);
                ContactName.Text = metaContact.DisplayName;
                ContactName.IsEnabled = false;

                // Collects each active-account protocol used by any of the meta contact's
                // contacts. Duplicates are skipped when two contacts share a protocol.
                foreach (ShaimContact contact in metaContact.Contacts)
                {
                    foreach (ShaimProtocolInfo protocolinfo in core.ActiveAccount.Protocols)
                    {
                        if (protocolinfo.Plugin == contact.Protocol && !ProtocolList.Items.Contains(protocolinfo))
                            ProtocolList.Items.Add(protocolinfo);
                    }
                }

                ProtocolList.SelectedIndex = 0;
                ProtocolList.IsEnabled = true;
                ProtocolSelectLabel.Content = "Send the file on the selected protocol:";

                BrowseButton.Visibility = Visibility.Visible;
            }

            this._purpose = purpose;
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            // Both purposes read the selected protocol, so one must be selected.
            IProtocolPlugin plugin = (ProtocolList.SelectedItem as ShaimProtocolInfo).Plugin;

            if (_purpose == OutgoingInvitationType.ChatRoom)
            {
                ShaimContact targetcontact = null;
                // The typed name goes through the protocol's formatter before the lookup. The raw
                // text is what gets stored as the contact's Name.
                string contactname = plugin.UsernameFormatter(ContactName.Text);

                List<ShaimContact> contacts = shaimCore.ContactList.GetFullContacts(plugin, contactname);

                // An unknown name is registered so the invite has a contact object to target. When
                // several contacts match, the first one is used.
                if (contacts.Count == 0)
                {
                    contacts.Add(shaimCore.ContactList.RegisterContact(plugin, contactname));
                }

                targetcontact = contacts[0];
                targetcontact.Name = ContactName.Text;

                if (!(plugin is IChatProtocolPlugin))
                {
                    System.Windows.MessageBox.Show("The selected protocol doesn't support chat rooms");
                    return;
                }

                (chatRoom.Protocol as IChatProtocolPlugin).InviteToChat(chatRoom, targetcontact, "");
            }
            else if (_purpose == OutgoingInvitationType.FileTransfer)
            {
                if (!(plugin is IFileTransferPlugin))
                {
                    System.Windows.MessageBox.Show("The selected protocol doesn't support file transfers", "Not supported", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                string filename = InviteName.Text;

                // The directory is checked first so a bad folder and a missing file give different
                // messages. A blank path is caught before GetDirectoryName sees it.
                if (String.IsNullOrWhiteSpace(filename) || !Directory.Exists(Path.GetDirectoryName(filename)))
                {
                    System.Windows.MessageBox.Show("Couldn't find the path " + filename, "File not found", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                if (!File.Exists(filename))
                {
                    System.Windows.MessageBox.Show("Couldn't find the file " + filename, "File not found", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // The bare file name is offered to the receiver, while the full path is used to
                // read the file.
                string savefilename = Path.GetFileName(filename);

                ShaimContact targetcontact = null;
                IProtocolPlugin selected = (ProtocolList.SelectedItem as ShaimProtocolInfo).Plugin;

                // Picks the first member contact on the selected protocol. If none is found, the
                // meta contact has no contact on that protocol.
                foreach (ShaimContact contact in metaContact.Contacts)
                {
                    if (contact.Protocol == selected)
                    {
                        targetcontact = contact;
                        break;
                    }
                }

                if (targetcontact == null || !(selected is IFileTransferPlugin))
                {
                    System.Windows.MessageBox.Show("The contact can't receive files on the selected protocol, please try another", "Not supported", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                try
                {
                    // A FileNotFoundException from SendFile is ignored, and the window still
                    // closes.
                    ShaimFileTransfer filetransfer = (plugin as IFileTransferPlugin).SendFile(targetcontact, filename, savefilename);
                    new FileTransferStatus(filetransfer, false, this.shaimCore).Show();
                }
                catch (FileNotFoundException)
                {
                }
            }

            // Reached only when no check returned early.
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.CheckFileExists = true;
            // A path ending in a separator, such as a folder with a trailing slash, has an empty
            // file name, so an existing folder becomes the starting directory. An existing file is
            // preselected instead.
            if (Path.GetFileName(InviteName.Text) == "" && Directory.Exists(InviteName.Text))
            {
                dialog.InitialDirectory = InviteName.Text;
            }
            else if (File.Exists(InviteName.Text))
            {
                dialog.FileName = InviteName.Text;
            }

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                InviteName.Text = dialog.FileName;
            }
        }

        private void ContactName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Send stays disabled until a contact name is entered.
            this.SendButton.IsEnabled = !String.IsNullOrEmpty(this.ContactName.Text);
        }
    }
}
