/*
 * Dialog that edits the contact list's sort mode and offline-group flag. Both are read from the
 * "ContactList" settings section when the window opens and written back only when OK is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace DefaultUI
{
    partial class ListSortingWindow
    {
        readonly renvevio.shaim.ICore shaimCore;

        public ListSortingWindow(renvevio.shaim.ICore core)
        {
            InitializeComponent();

            shaimCore = core;

            // Stored values are compared in lower case, so the "Alpha" saved by OK_Click matches
            // "alpha". Missing or unrecognised values select no sorting.
            switch (shaimCore.LoadSetting("ContactList", "Sorting", "None").ToLower())
            {
                case "alpha":
                    AlphaSortOption.IsChecked = true;
                    break;
                case "status":
                    StatusSortOption.IsChecked = true;
                    break;
                default:
                    NoSortOption.IsChecked = true;
                    break;
            }

            // Called directly so the status ordering list and its move buttons start disabled. The
            // handler disables them whatever the option's state.
            StatusSortOption_CheckedChanged(StatusSortOption, new RoutedEventArgs());

            UseOfflineGroup.IsChecked = shaimCore.LoadSetting("ContactList", "UseOfflineGroup", false);
        }

        private void StatusSortOption_CheckedChanged(object sender, RoutedEventArgs e)
        {
            StatusList.IsEnabled = MoveUpButton.IsEnabled = MoveDownButton.IsEnabled = false;
        }

        private void StatusList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            string sort = "None";
            if (NoSortOption.IsChecked == true)
                sort = "None";
            else if (AlphaSortOption.IsChecked == true)
                sort = "Alpha";
            else if (StatusSortOption.IsChecked == true)
                sort = "Status";

            // Saved with the capitalised names that the constructor reads back case-insensitively.
            shaimCore.SaveSetting("ContactList", "Sorting", sort);
            shaimCore.SaveSetting("ContactList", "UseOfflineGroup", UseOfflineGroup.IsChecked.Value);

            // Setting DialogResult closes a window opened with ShowDialog and reports the choice
            // to the caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void UseOfflineGroup_Checked(object sender, RoutedEventArgs e)
        {

        }
    }
}
