/*
 * Dialog for an invitation received from another user: a chat room, a file transfer or a direct
 * connection. The constructor checks the event's runtime type, fills the title and description,
 * and shows any attached message. It stores at most one of _chatroom, _filetransfer or _dcevent,
 * and the Accept and Cancel handlers branch on which one is non-null. Accepting a chat invitation
 * keeps the window open until ChatRoomCreated sees the matching room; the other accepts and every
 * cancel close the window immediately.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using renvevio.shaim;
using renvevio.shaim.Utils;
using System.Windows.Threading;
using System.IO;
using System.Windows.Forms;
using System.Windows.Ink;

namespace DefaultUI
{
    partial class IncomingInviteWindow
    {
        public IncomingInviteWindow(ShaimIncomingEvent evnt)
        {
            this.InitializeComponent();

            _event = evnt;

            if (evnt is ShaimChatRoomInvitationEvent)
            {
                ShaimChatRoomInvitationEvent icevnt = evnt as ShaimChatRoomInvitationEvent;
                _chatroom = icevnt.ChatRoom;

                InviteTitle.Text = "Chat Invitation";
                Description.Text = icevnt.Inviter.Parent.DisplayName + " is inviting you to chat in " + _chatroom.DisplayName;

                if (!String.IsNullOrEmpty(icevnt.Message))
                {
                    MessageTextBox.AppendHTML(icevnt.Message, "");
                    MessageTextBox.Visibility = Visibility.Visible;
                }
            }
            else if (evnt is ShaimFileTransferInvitationEvent)
            {
                ShaimFileTransferInvitationEvent fievnt = evnt as ShaimFileTransferInvitationEvent;
                _filetransfer = fievnt.FileTransfer;

                InviteTitle.Text = "File Transfer";
                // Example: a 5,000,000-byte file gives size "4.00" (under an en-US culture) and
                // unit "MB". It shows as "(4.00MB)" because FILE_INVITE puts no space between the
                // two.
                Description.Text = String.Format(FILE_INVITE, _filetransfer.Other.Parent.DisplayName, fievnt.FileName, this.BestFilesizeString(fievnt.FileSize), this.BestFilesizeUnits(fievnt.FileSize));

                if (!String.IsNullOrEmpty(fievnt.Message))
                {
                    MessageTextBox.AppendHTML(fievnt.Message, "");
                    MessageTextBox.Visibility = Visibility.Visible;
                }
            }
            else if (evnt is ShaimDirectConnectionInvitationEvent)
            {
                ShaimDirectConnectionInvitationEvent dcevnt = evnt as ShaimDirectConnectionInvitationEvent;
                _dcevent = dcevnt;

                InviteTitle.Text = "Direct Connection";
                // The {1} in DC_INVITE is a line break that separates the request from the
                // warning.
                Description.Text = String.Format(DC_INVITE, dcevnt.Contact.Parent.DisplayName, Environment.NewLine);

                if (!String.IsNullOrEmpty(dcevnt.Message))
                {
                    MessageTextBox.AppendHTML(dcevnt.Message, "");
                    MessageTextBox.Visibility = Visibility.Visible;
                }
            }
        }

        private const string FILE_INVITE = "{0} is sending you {1} ({2}{3})";
        private const string DC_INVITE = "{0} is asking you to Direct Connect{1}Be cautious; a direct connection could potentially reveal your IP address.";

        /// <summary>
        /// Kept so the suggested file name is available when a file transfer is accepted.
        /// </summary>
        private ShaimIncomingEvent _event = null;
        private ChatRoom _chatroom = null;
        ShaimFileTransfer _filetransfer = null;
        ShaimDirectConnectionInvitationEvent _dcevent = null;

        /// <summary>
        /// Repeated integer division drops the remainder, so only the whole-number part is shown.
        /// BestFilesizeUnits repeats the same loop so its division count matches the number shown
        /// here.
        /// </summary>
        private string BestFilesizeString(long bytes)
        {
            while (bytes > 1024)
                bytes /= 1024;

            return bytes.ToString("N");
        }

        string BestFilesizeUnits(long bytes)
        {
            int divides = 0;
            // The test is strictly greater than 1024, so exactly 1024 bytes stays in bytes. More
            // than four divisions fall to the default text.
            while (bytes > 1024)
            {
                bytes /= 1024;
                divides++;
            }

            switch (divides)
            {
                case 0:
                    return "bytes";
                case 1:
                    return "KB";
                case 2:
                    return "MB";
                case 3:
                    return "GB";
                case 4:
                    return "TB";
                default:
                    return "Petabytes?  Get the hell off the IM network with this file >:(";
            }
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            if (_chatroom != null)
            {
                // Registered before accepting so the room-created event can't arrive while no
                // handler is listening.
                DefaultUISet.Core.RegisterHandler(DefaultUISet.Ref, new ShaimChatRoomCreatedEvent.Handler(ChatRoomCreated));
                try
                {
                    (_chatroom.Protocol as IChatProtocolPlugin).AcceptChatInvitation(_chatroom);

                    // The buttons are hidden and a connecting notice is shown. The window stays
                    // open until ChatRoomCreated closes it.
                    this.AcceptButton.Visibility = Visibility.Hidden;
                    this.CancelButton.Visibility = Visibility.Hidden;
                    this.ConnectingText.Visibility = Visibility.Visible;
                }
                catch (Exception ex)
                {
                    // A failure from the protocol is shown to the user and ends the dialog.
                    System.Windows.MessageBox.Show(ex.Message);
                    this.Close();
                }
            }
            else if (_filetransfer != null)
            {
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.FileName = (_event as ShaimFileTransferInvitationEvent).FileName;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The path chosen in the dialog becomes the receive target before the status
                    // window starts tracking the transfer. The true passed here differs from the
                    // false passed by the outgoing window.
                    _filetransfer.InitializeReceivingParameters(dialog.FileName);

                    FileTransferStatus status = new FileTransferStatus(_filetransfer, true, DefaultUISet.Core);
                    status.Show();
                }
                else
                {
                    (_filetransfer.Parent as IFileTransferPlugin).CancelFileTransfer(_filetransfer);
                }
                    
                // Runs whether the user saved or cancelled the save dialog.
                this.Close();
            }
            else if (_dcevent != null)
            {
                (_dcevent.Contact.Protocol as IDirectConnectionPlugin).AcceptDirectConnection(_dcevent);
                this.Close();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from the protocol's cancel call is swallowed, so the window always
            // closes.
            try
            {
                if (_filetransfer != null)
                    (_filetransfer.Parent as IFileTransferPlugin).CancelFileTransfer(_filetransfer);
                else if(_chatroom != null)
                    (_chatroom.Protocol as IChatProtocolPlugin).CancelChatInvitation(_chatroom);
                else if (_dcevent != null)
                    (_dcevent.Contact.Protocol as IDirectConnectionPlugin).CancelDirectConnection(_dcevent);
            }
            catch { }

            this.Close();
        }

        private void ChatRoomCreated(ShaimChatRoomCreatedEvent evnt)
        {
            // The work is queued on this window's Dispatcher so opening the conversation and
            // calling Close run on the UI thread.
            AnonInvoker invoke = new AnonInvoker(delegate
            {
                ChatRoom room = evnt.ChatRoom;
                // Rooms are matched by display name and protocol. Other rooms created in the
                // meantime are ignored, and the handler stays registered for them.
                if (room.DisplayName == _chatroom.DisplayName && room.Protocol == _chatroom.Protocol)
                {
                    DefaultUISet.MessageManager.ShowConversation(room);
                    // A new delegate with the same target and method compares equal to the
                    // registered one, so this removes the original registration.
                    DefaultUISet.Core.UnregisterHandler(new ShaimChatRoomCreatedEvent.Handler(ChatRoomCreated));
                    this.Close();
                }
            });

            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, invoke);
        }
    }
}
