/*
 * Lets the signed-in account manage its stored status messages: list them, add, edit and remove.
 * On each load the page either shows its body bound to the active account's StatusMessages, or
 * hides it and shows a centred notice when no one is signed in or the active account has no name.
 * Add and Modify open a modeless StatusMessageEditor that saves on close without applying the
 * message, and its Closed event refreshes the list. Remove edits the collection directly and then
 * saves the account through the core.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using renvevio.shaim;

namespace DefaultUI
{
    /// <summary>
    /// Interaction logic for AwayMessagePage.xaml
    /// </summary>
    internal partial class AwayMessagePage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Notice added by the last load, kept so the next load can remove it instead of stacking
        /// another copy.
        /// </summary>
        private TextBlock notice;

        public AwayMessagePage()
        {
            InitializeComponent();
            Loaded += new System.Windows.RoutedEventHandler(AwayMessagePage_Loaded);
        }

        private void AwayMessagePage_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // the notice of an earlier load goes
            if (notice != null)
                ContentPanel.Children.Remove(notice);
            // The || short-circuits, so ActiveAccount is only read when the core reports a
            // signed-in session.
            if (!DefaultUISet.Core.IsSignedIn || string.IsNullOrEmpty(DefaultUISet.Core.ActiveAccount.Name))
            {
                // Hide the body and show a notice instead
                Body.Visibility = Visibility.Collapsed;
                TextBlock text = new TextBlock();
                text.Text = "You must have an account logged in to edit away messages";
                text.HorizontalAlignment = HorizontalAlignment.Center;
                text.VerticalAlignment = VerticalAlignment.Center;
                text.Margin = new System.Windows.Thickness(5);
                DockPanel.SetDock(text, Dock.Top);
                ContentPanel.Children.Add(text);
                notice = text;
            }
            else
            {
                Body.Visibility = Visibility.Visible;
                // The list is bound straight to the account's own collection; the close and remove
                // paths call Items.Refresh after it changes.
                MessageList.ItemsSource = DefaultUISet.Core.ActiveAccount.StatusMessages;
            }
        }

        private void AddButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The busy cursor covers only building and showing the editor. Show returns at once
            // for a modeless window, so the arrow comes back right after.
            Mouse.SetCursor(Cursors.AppStarting);
            StatusMessageEditor win = new StatusMessageEditor(DefaultUISet.Core);
            win.Closed += new EventHandler(win_Closed);
            // Save when the editor closes, but do not make it the current message: this page edits
            // the stored list, not the live status.
            win.SaveMessageOnClose = true;
            win.SetMessageOnClose = false;
            win.Owner = this.Parent as Window;
            win.Show();
            Mouse.SetCursor(Cursors.Arrow);
        }

        /// <summary>
        /// Shared by Add and Modify; it runs whenever either editor window closes.
        /// </summary>
        void win_Closed(object sender, EventArgs e)
        {
            MessageList.Items.Refresh();
        }

        private void ModifyButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Mouse.SetCursor(Cursors.AppStarting);
            // The selected message is handed to the editor to work on; Modify is only enabled
            // while a row is selected.
            StatusMessageEditor win = new StatusMessageEditor(DefaultUISet.Core, MessageList.SelectedItem as ShaimStatusMessage);
            win.Closed += new EventHandler(win_Closed);
            win.SaveMessageOnClose = true;
            win.SetMessageOnClose = false;
            win.Owner = this.Parent as Window;
            win.Show();
            Mouse.SetCursor(Cursors.Arrow);
        }

        private void RemoveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MessageBoxResult confirmDelete = MessageBox.Show((Window)this.Parent,
                "Are you sure you want to remove this message?", this.Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (confirmDelete == MessageBoxResult.Yes)
            {
                // Takes the message out of the in-memory list, saves the whole account through the
                // core, then refreshes the bound view, in that order.
                DefaultUISet.Core.ActiveAccount.StatusMessages.Remove(MessageList.SelectedItem as ShaimStatusMessage);
                DefaultUISet.Core.SaveAccountInformation(DefaultUISet.Core.ActiveAccount);
                MessageList.Items.Refresh();
            }
        }

        private void MessageList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Same rule as the account page: both buttons are enabled exactly when a row is
            // selected.
            ModifyButton.IsEnabled = MessageList.SelectedIndex == -1 ? false : true;
            RemoveButton.IsEnabled = ModifyButton.IsEnabled;
        }
    }
}
