/*
 * Settings page for contact list options, each a checkbox stored as a boolean under the
 * "ContactList" section of the core's settings. Load copies the saved values into the boxes, using
 * the same defaults the handlers use. Each handler reads the stored value again and saves only
 * when the box differs from it. The taskbar and notification-icon boxes share a rule that at least
 * one stays checked, enforced by re-checking whichever box was just cleared.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DefaultUI
{
    /// <summary>
    /// Interaction logic for ContactListPage.xaml
    /// </summary>
    internal partial class ContactListPage : Page
    {
        public ContactListPage()
        {
            InitializeComponent();
            Loaded += new System.Windows.RoutedEventHandler(ContactListPage_Loaded);
        }

        private void ContactListPage_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Setting IsChecked here may fire the handlers below; box and stored value then agree,
            // so they write nothing.
            ShowOfflineContacts.IsChecked = DefaultUISet.Core.LoadSetting("ContactList", "ShowOfflineContacts", false);
            ShowEmptyGroups.IsChecked = DefaultUISet.Core.LoadSetting("ContactList", "ShowEmptyGroups", false);
            InTaskbar.IsChecked = DefaultUISet.Core.LoadSetting("ContactList", "InTaskbar", true);
            MinimizeOnClose.IsChecked = DefaultUISet.Core.LoadSetting("ContactList", "MinimizeOnClose", true);
            ShowIcon.IsChecked = DefaultUISet.Core.LoadSetting("ContactList", "ShowIcon", true);
            ShowErrors.IsChecked = DefaultUISet.Core.LoadSetting("ContactList", "ShowErrors", false);
        }

        private void ShowOfflineContacts_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // When DefaultUISet.Core is null the handler touches no storage at all.
            if (DefaultUISet.Core != null)
            {
                bool isShown = DefaultUISet.Core.LoadSetting("ContactList", "ShowOfflineContacts", false);
                // Saves only on a real change. For example, stored false with the box now checked
                // writes true, while stored false with the box unchecked writes nothing.
                if (isShown != (bool)ShowOfflineContacts.IsChecked)
                    DefaultUISet.Core.SaveSetting("ContactList", "ShowOfflineContacts", (bool)ShowOfflineContacts.IsChecked);
            }
        }

        private void ShowEmptyGroups_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DefaultUISet.Core != null)
            {
                bool isShown = DefaultUISet.Core.LoadSetting("ContactList", "ShowEmptyGroups", false);
                if (isShown != (bool)ShowEmptyGroups.IsChecked)
                    DefaultUISet.Core.SaveSetting("ContactList", "ShowEmptyGroups", (bool)ShowEmptyGroups.IsChecked);
            }
        }

       

        private void InTaskbar_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // The shared rule runs before any save. If both boxes are now clear, this one is
            // re-checked, a message is shown and nothing is stored. For example, with the icon
            // already off, clearing the taskbar box flips it back to checked.
            if (ShowIcon.IsChecked == false && InTaskbar.IsChecked == false)
            {
                System.Windows.MessageBox.Show("One of \"Show in taskbar\" and \"Show notification icon\" must remain selected", "Contact List");
                // Re-checking can run this handler again; the rule then passes and the usual
                // compare-and-save follows.
                InTaskbar.IsChecked = true;
                return;
            }
            if (DefaultUISet.Core != null)
            {
                // The default true matches the one used at load, so a setting that was never saved
                // reads the same in both places.
                bool isShown = DefaultUISet.Core.LoadSetting("ContactList", "InTaskbar", true);
                if (isShown != (bool)InTaskbar.IsChecked)
                    DefaultUISet.Core.SaveSetting("ContactList", "InTaskbar", (bool)InTaskbar.IsChecked);
            }
        }

        private void MinimizeOnClose_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DefaultUISet.Core != null)
            {
                bool isShown = DefaultUISet.Core.LoadSetting("ContactList", "MinimizeOnClose", true);
                if (isShown != (bool)MinimizeOnClose.IsChecked)
                    DefaultUISet.Core.SaveSetting("ContactList", "MinimizeOnClose", (bool)MinimizeOnClose.IsChecked);
            }
        }

        private void ShowIcon_Checked(object sender, System.Windows.RoutedEventArgs e)
        {

            // Mirror of the check in InTaskbar_Checked with the roles swapped: here the icon box
            // is the one that gets re-checked.
            if (ShowIcon.IsChecked == false && InTaskbar.IsChecked == false)
            {
                System.Windows.MessageBox.Show("One of \"Show in taskbar\" and \"Show notification icon\" must remain selected", "Contact List");
                ShowIcon.IsChecked = true;
                return;
            }
            if (DefaultUISet.Core != null)
            {
                bool isShown = DefaultUISet.Core.LoadSetting("ContactList", "ShowIcon", true);
                if (isShown != (bool)ShowIcon.IsChecked)
                    DefaultUISet.Core.SaveSetting("ContactList", "ShowIcon", (bool)ShowIcon.IsChecked);
            }
        }

        private void ShowErrors_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DefaultUISet.Core != null)
            {
                bool isShown = DefaultUISet.Core.LoadSetting("ContactList", "ShowErrors", false);
                if (isShown != (bool)ShowErrors.IsChecked)
                    DefaultUISet.Core.SaveSetting("ContactList", "ShowErrors", (bool)ShowErrors.IsChecked);
            }
        }

        private void Sorting_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Opens the sorting options as a modal window over the same shared core.
            ListSortingWindow win = new ListSortingWindow(DefaultUISet.Core);
            win.ShowDialog();
        }
    }
}
