/*
 * Edits are held in three collections keyed by protocol: the working protocol list, the passwords
 * typed for protocols added here, and the option prompts loaded one protocol at a time. The first
 * constructor sets the window up for a new account; the second chains to it, then switches to
 * modify mode and hides the new-password fields. Selecting a protocol loads its prompts through
 * Prompts. OK builds the account if there is none, writes passwords and options for the protocols,
 * replaces the account's protocol list and saves the account. The two password buttons instead
 * call the core and save the account at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using renvevio.shaim;

namespace DefaultUI
{
    /// <summary>
    /// Creates an account, or changes one: its protocols (with their options and passwords), its
    /// password and whether it signs in at start.  Nothing is saved before OK, but password changes.
    /// </summary>
    internal partial class NewModifyAccountWindow : Window
    {
        ICore _core;
        ShaimAccount _account;
        /// <summary>
        /// The account password in clear, used to save the account and as the key for protocol
        /// passwords; given by the modify constructor, or set at OK for a new account.
        /// </summary>
        string _accountPassword;
        readonly List<ShaimProtocolInfo> _protocols = new List<ShaimProtocolInfo>();
        /// <summary>
        /// A key here marks a protocol added in this window; its value is the password typed for
        /// it, written only at OK.
        /// </summary>
        readonly Dictionary<ShaimProtocolInfo, string> _newPasswords = new Dictionary<ShaimProtocolInfo, string>();
        /// <summary>
        /// Prompts already loaded for a protocol; a saved protocol missing here never had its
        /// options opened, so OK leaves its settings alone.
        /// </summary>
        readonly Dictionary<ShaimProtocolInfo, ReadOnlyCollection<ShaimConfigPrompt>> _prompts = new Dictionary<ShaimProtocolInfo, ReadOnlyCollection<ShaimConfigPrompt>>();

        public NewModifyAccountWindow(Window owner, ICore core)
        {
            InitializeComponent();
            Owner = owner;
            _core = core;
            ProtocolPlugins.ItemsSource = _core.ListInstalledProtocolPlugins();
            ProtocolPlugins.SelectedIndex = 0;
            // A new account has no saved protocols whose password could be changed, so the button
            // stays hidden; modify mode shows it again.
            ProtocolPasswordButton.Visibility = Visibility.Collapsed;
        }

        public NewModifyAccountWindow(Window owner, ICore core, ShaimAccount account, string accountPassword)
            : this(owner, core)
        {
            _account = account;
            _accountPassword = accountPassword;
            // A working copy: adding and removing touch only _protocols until OK copies it into
            // account.Protocols.
            _protocols.AddRange(account.Protocols);

            Title = "Modify Account";
            AccountName.Text = account.Name;
            AccountName.IsEnabled = false;
            AccountPassword.Visibility = ConfirmPassword.Visibility = PasswordLabel.Visibility = ConfirmLabel.Visibility = Visibility.Collapsed;
            ChangePasswordButton.Visibility = ProtocolPasswordButton.Visibility = Visibility.Visible;
            AutoStart.IsChecked = account.IsAutoStart;
            ProtocolList.ItemsSource = _protocols;
        }

        private void ProtocolList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShaimProtocolInfo protocol = ProtocolList.SelectedItem as ShaimProtocolInfo;
            RemoveProtocolButton.IsEnabled = protocol != null;
            // A protocol added here has no stored password to change yet, so the button stays off
            // for it.
            ProtocolPasswordButton.IsEnabled = protocol != null && !_newPasswords.ContainsKey(protocol);
            // With nothing selected, an empty collection clears the options panel.
            ProtocolOptions.DataPrompts = protocol == null ? new ReadOnlyCollection<ShaimConfigPrompt>(new List<ShaimConfigPrompt>()) : Prompts(protocol);
        }

        // The options of a protocol as prompts, kept until OK saves them
        private ReadOnlyCollection<ShaimConfigPrompt> Prompts(ShaimProtocolInfo protocol)
        {
            if (!_prompts.ContainsKey(protocol))
            {
                // A protocol added in this window has no stored settings, so it starts from its
                // plugin's defaults; a saved one loads its own.
                _prompts[protocol] = _newPasswords.ContainsKey(protocol) ? _core.LoadDefaultProtocolSettings(protocol.PluginInfo) : _core.LoadProtocolSettings(protocol);
            }

            return _prompts[protocol];
        }

        private void AddProtocolButton_Click(object sender, RoutedEventArgs e)
        {
            ShaimProtocolPluginInfo plugin = ProtocolPlugins.SelectedItem as ShaimProtocolPluginInfo;
            if (plugin == null || ProtocolUsername.Text.Trim() == "")
            {
                MessageBox.Show(this, "Choose a protocol and enter a user name", Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            ShaimProtocolInfo protocol = new ShaimProtocolInfo(_account, ProtocolUsername.Text.Trim(), plugin);
            // The password is only set aside here, keyed by the new protocol, until OK writes it.
            _newPasswords[protocol] = ProtocolPassword.Password;
            _protocols.Add(protocol);
            // Setting ItemsSource to null and back makes the list show the changed List, which
            // raises no change notifications itself.
            ProtocolList.ItemsSource = null;
            ProtocolList.ItemsSource = _protocols;
            ProtocolList.SelectedItem = protocol;
            ProtocolUsername.Clear();
            ProtocolPassword.Clear();
        }

        private void RemoveProtocolButton_Click(object sender, RoutedEventArgs e)
        {
            ShaimProtocolInfo protocol = ProtocolList.SelectedItem as ShaimProtocolInfo;
            _protocols.Remove(protocol);
            _newPasswords.Remove(protocol);
            // Dropping its prompts too means OK has nothing left to save for a protocol that is no
            // longer listed.
            _prompts.Remove(protocol);
            ProtocolList.ItemsSource = null;
            ProtocolList.ItemsSource = _protocols;
        }

        private void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            PasswordUpdateWindow update = new PasswordUpdateWindow();
            update.Owner = this;
            if (update.ShowDialog() == true)
            {
                try
                {
                    // If the core rejects the old password, BadPasswordException skips the next
                    // two steps and _accountPassword keeps its old value.
                    _core.ChangeAccountPassword(_account, update.OldPassword, update.NewPassword);
                    _accountPassword = update.NewPassword;
                    _core.SaveAccount(_account, _accountPassword);
                }
                catch (BadPasswordException)
                {
                    MessageBox.Show(this, FindResource("AccountConfigBadPassword") as string, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ProtocolPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            ShaimProtocolInfo protocol = ProtocolList.SelectedItem as ShaimProtocolInfo;
            PasswordUpdateWindow update = new PasswordUpdateWindow();
            update.Owner = this;
            if (update.ShowDialog() == true)
            {
                try
                {
                    // The protocol's password is protected with the account password and the
                    // account is saved straight away, not at OK.
                    _core.ChangeProtocolPassword(protocol, _accountPassword, update.OldPassword, update.NewPassword);
                    _core.SaveAccount(_account, _accountPassword);
                }
                catch (BadPasswordException)
                {
                    MessageBox.Show(this, FindResource("AccountConfigBadPassword") as string, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // A new account: the name must not be blank and both password boxes must match before
            // it is built.
            if (_account == null)
            {
                if (AccountName.Text.Trim() == "")
                {
                    MessageBox.Show(this, "Enter a name for the account", Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                if (AccountPassword.Password != ConfirmPassword.Password)
                {
                    MessageBox.Show(this, FindResource("AccountConfigPasswordMatchError") as string, Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                _accountPassword = AccountPassword.Password;
                _account = new ShaimAccount(AccountName.Text.Trim(), _accountPassword, AutoStart.IsChecked == true);
            }
            else if (_account.IsAutoStart != (AutoStart.IsChecked == true))
            {
                _account.IsAutoStart = AutoStart.IsChecked == true;
                // Old and new are both the current password, so only the auto-start flag set just
                // above differs in this call.
                _core.ChangeAccountPassword(_account, _accountPassword, _accountPassword);
            }

            // New protocols get their password, encrypted with the account's; every protocol its options
            foreach (ShaimProtocolInfo protocol in _protocols)
            {
                if (_newPasswords.ContainsKey(protocol))
                {
                    // The empty string stands for the old password, as a protocol added here has
                    // none; its options are saved too, and Prompts supplies the plugin defaults if
                    // they were never opened.
                    _core.ChangeProtocolPassword(protocol, _accountPassword, "", _newPasswords[protocol]);
                    protocol.SaveProtocolSettings(Prompts(protocol));
                }
                else if (_prompts.ContainsKey(protocol))
                {
                    protocol.SaveProtocolSettings(_prompts[protocol]);
                }
            }

            // The account's list is rebuilt in the window's order, so removed protocols drop out
            // and added ones join.
            _account.Protocols.Clear();
            foreach (ShaimProtocolInfo protocol in _protocols)
            {
                _account.Protocols.Add(protocol);
            }

            // Everything staged is now on the account, and a single save writes it under the
            // account password.
            _core.SaveAccount(_account, _accountPassword);
            DialogResult = true;
        }
    }
}
