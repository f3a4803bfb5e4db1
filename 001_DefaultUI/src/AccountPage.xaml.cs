/*
 * Lists the accounts held by the core and lets the user add, edit or remove them, with edit and
 * remove both gated on re-entering the account's password. On load the page takes the shared core
 * from DefaultUISet, subscribes to its AccountListModified event and fills the list by calling
 * that same handler once; Unloaded detaches it again, so the page only reacts to changes while it
 * is shown. Add and edit run in modal windows. The buttons never refresh the list themselves; it
 * is rebuilt only when the core raises AccountListModified.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using renvevio.shaim;

namespace DefaultUI
{
    /// <summary>
    /// Interaction logic for AccountPage.xaml
    /// </summary>
    internal partial class AccountPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Assigned in the Loaded handler, not in the constructor, so it stays null until the page
        /// first loads.
        /// </summary>
        ICore _core;

        public AccountPage()
        {
            InitializeComponent();
            Loaded += new System.Windows.RoutedEventHandler(AccountPage_Loaded);
            // Detaches the handler added at load, so an unloaded page stops rebuilding its list
            // when the core's accounts change.
            Unloaded += delegate { _core.AccountListModified -= _core_AccountListModified; };
        }
        
        void AccountPage_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _core = DefaultUISet.Core;
            _core.AccountListModified += new EventHandler(_core_AccountListModified);
            // Calls the handler directly once so the list is filled at load, before the core has
            // raised any change event.
            _core_AccountListModified(this, new EventArgs());
        }

        void _core_AccountListModified(object sender, EventArgs e)
        {
            // Rebuilds the whole list instead of patching it. It then leaves nothing selected, and
            // AccountList_SelectionChanged keys Modify and Remove off that index.
            AccountList.Items.Clear();
            foreach (ShaimAccount account in _core.GetAccountList())
                AccountList.Items.Add(account);
            AccountList.SelectedIndex = -1;
        }

        private void AddButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Parent is cast with as, so the dialog gets no owner when the page's parent is not a
            // Window.
            NewModifyAccountWindow newModify = new NewModifyAccountWindow(Parent as Window, _core);
            newModify.ShowDialog();
        }

        private void ModifyButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ShaimAccount account = AccountList.SelectedItem as ShaimAccount;
            PasswordPromptWindow pass = new PasswordPromptWindow();
            // ShowDialog returns bool?, so comparing with true treats both false and null as a
            // cancel.
            if (pass.ShowDialog() == true)
            {
                if (_core.IsAccountPasswordValid(account, pass.EnteredPassword) == true)
                {
                    // The password the core just accepted is passed to the edit window along with
                    // the account.
                    NewModifyAccountWindow newModify = new NewModifyAccountWindow(Parent as Window, _core, account, pass.EnteredPassword);
                    newModify.ShowDialog();
                }
                else
                    MessageBox.Show(Parent as Window, FindResource("AccountConfigBadPassword") as string, "Account Password", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RemoveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Removal takes two steps: a Yes on this confirmation, then a password that the core
            // accepts for the selected account.
            MessageBoxResult confirmDelete = MessageBox.Show((Window)this.Parent, "Are you sure you want to remove this account?",
                "Remove Account", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (confirmDelete == MessageBoxResult.Yes)
            {
                ShaimAccount account = AccountList.SelectedItem as ShaimAccount;
                PasswordPromptWindow pass = new PasswordPromptWindow();
                if (pass.ShowDialog() == true)
                {
                    if (_core.IsAccountPasswordValid(account, pass.EnteredPassword) == true)
                    {
                        // The verified password is also handed to RemoveAccount, not only used for
                        // the check.
                        _core.RemoveAccount(account, pass.EnteredPassword);
                    }
                    else
                        MessageBox.Show(Parent as Window, FindResource("AccountConfigBadPassword") as string, "Account Password", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void AccountList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Modify and Remove share one rule: they are enabled exactly when a row is selected,
            // meaning the index is not -1.
            ModifyButton.IsEnabled = AccountList.SelectedIndex == -1 ? false : true;
            RemoveButton.IsEnabled = ModifyButton.IsEnabled;
        }

        private void ShaimAccount_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This makes it so you can't double-select an account, for example, if you have a current account selected and click on it again
            // By setting the selected index to -1, this will make the account unselected. Otherwise it will appear to still be selected
            // However it will still have the focus rectangle around it.
            ListBox l = sender as ListBox;
            l.SelectedIndex = -1;
        }
    }
}
