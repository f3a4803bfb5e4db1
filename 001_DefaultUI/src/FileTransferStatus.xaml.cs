/*
 * Shows the progress of one file transfer in a window by polling the transfer object every half
 * second. The constructor writes the description, starts the timer and, for a received file, asks
 * the plugin that owns the transfer to accept it. Each tick updates the bar and status text until
 * the transfer is complete or canceled, then stops the timer. Closing the window stops polling and
 * cancels a transfer that is still running.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using renvevio.shaim;

namespace DefaultUI
{
    /// <summary>
    /// Shows the progress of a file transfer; for a received file it accepts the transfer, whose
    /// local file name has been chosen.
    /// </summary>
    partial class FileTransferStatus
    {
        private readonly ShaimFileTransfer transfer;
        private readonly ICore shaimCore;
        private readonly DispatcherTimer timer = new DispatcherTimer();

        public FileTransferStatus(ShaimFileTransfer filetransfer, bool receiving, ICore core)
        {
            this.InitializeComponent();

            transfer = filetransfer;
            shaimCore = core;

            // Names the other side by its parent's display name when it has a parent, else by its
            // own name.
            Description.Text = String.Format(receiving ? "Receiving {0} from {1}" : "Sending {0} to {1}",
                Path.GetFileName(transfer.LocalFileName), transfer.Other.Parent == null ? transfer.Other.Name : transfer.Other.Parent.DisplayName);

            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += delegate { UpdateProgress(); };
            timer.Start();

            if (receiving)
            {
                (transfer.Parent as IFileTransferPlugin).AcceptFileTransfer(transfer);
            }
        }

        private void UpdateProgress()
        {
            // Progress is a fraction, e.g. 250 of 1000 bytes gives 0.25; a size of 0 shows 0
            // instead of dividing by zero.
            Progress.Value = transfer.Size > 0 ? (double)transfer.Transfered / transfer.Size : 0;
            if (transfer.Complete || transfer.Canceled)
            {
                timer.Stop();
                // The conditional binds looser than +, so the message is appended only to
                // "Canceled"; a complete transfer shows just "Complete".
                StatusText.Text = transfer.Complete ? "Complete" : "Canceled" + (String.IsNullOrEmpty(transfer.Message) ? "" : ": " + transfer.Message);
                CancelButton.Content = "Close";
            }
            else
            {
                StatusText.Text = String.Format("{0:N0} of {1:N0} bytes", transfer.Transfered, transfer.Size);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Closing the window of a running transfer cancels it
        private void FileTransferStatus_Closed(object sender, EventArgs e)
        {
            // Stopping first keeps ticks from updating a closed window.
            timer.Stop();
            if (!transfer.Complete && !transfer.Canceled)
            {
                (transfer.Parent as IFileTransferPlugin).CancelFileTransfer(transfer);
            }
        }
    }
}
