using System;
using System.Windows;
using System.Windows.Controls;

using renvevio.shaim;

namespace DefaultUI
{
    /// <summary>
    /// Interaction logic for SystemPage.xaml
    /// </summary>
    internal partial class SystemPage : Page
    {
        private readonly ICore shaimCore = null;

        public SystemPage()
        {
            InitializeComponent();
            shaimCore = DefaultUISet.Core;
            LoadProxySettings();
        }

        /// <summary>
        /// Loads the current global proxy settings into the UI.
        /// </summary>
        private void LoadProxySettings()
        {
            ShaimProxyInfo info = shaimCore.GlobalProxySetting;

            // A proxy type of None is how "no global proxy" is stored.
            UseGlobalProxy.IsChecked = (info.ProxyType != ShaimProxyType.None);

            ProxyTypeList.Items.Clear();
            // None is left out of the list, so it can only be chosen by unchecking Use Global
            // Proxy.
            foreach (ShaimProxyType type in Enum.GetValues(typeof(ShaimProxyType)))
            {
                if (type != ShaimProxyType.None)
                {
                    ProxyTypeList.Items.Add(type);
                }
            }

            // With no proxy configured, the first listed type is preselected so Apply always has a
            // type to cast.
            if (info.ProxyType != ShaimProxyType.None)
                ProxyTypeList.SelectedItem = info.ProxyType;
            else
                ProxyTypeList.SelectedIndex = 0;

            Server.Text = info.Server;
            Port.Text = info.Port.ToString();
            Username.Text = info.Username;
            Password.Password = info.Password;

            // Filling the fields above raises the change handlers that enable these buttons, so
            // they must be disabled after the fields are set.
            ResetButton.IsEnabled = false;
            ApplyButton.IsEnabled = false;
        }

        /// <summary>
        /// Handler for when the Apply button is clicked, applies the new
        /// settings if they are valid.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            int port = -1;

            if (Server.Text.Trim() == "")
            {
                MessageBox.Show("The Server field must be filled in", "Invalid server setting");
                Server.Focus();
                return;
            }
            // Accepts 1 through 65535, the range of a ushort port number.
            if (!int.TryParse(Port.Text, out port) || port <= 0 || port > ushort.MaxValue)
            {
                MessageBox.Show("The Port value must be a number between 1 and " + ushort.MaxValue.ToString(), "Invalid port setting");
                Port.SelectAll();
                Port.Focus();
                return;
            }

            shaimCore.SetProxyInfo((ShaimProxyType)ProxyTypeList.SelectedItem, Server.Text, port, Username.Text, Password.Password);

            // Reloading shows the stored values and disables Apply and Reset again.
            LoadProxySettings();
        }

        /// <summary>
        /// Handler for when the Reset button is clicked, returns the UI to the
        /// last applied proxy settings.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            LoadProxySettings();
        }

        /// <summary>
        /// Handler for when either the Open Settings Folder or Open Log Folder
        /// buttons are clicked.
        /// </summary>
        private void OpenDirectory_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement button = sender as FrameworkElement;
            if (button != null)
            {
                string dir = null;
                
                // The button's Tag picks the folder. Any other tag opens nothing.
                if ((string)button.Tag == "PrefDir")
                    dir = shaimCore.PrefDir;
                else if ((string)button.Tag == "LogDir")
                    dir = shaimCore.LogDir;

                if (dir != null)
                    System.Diagnostics.Process.Start(dir);
            }
        }

        /// <summary>
        /// Handler for when the Proxy Type selection changes, enables the
        /// Apply and Reset buttons so newly changed settings can be applied.
        /// </summary>
        private void ProxyTypeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyButton.IsEnabled = ResetButton.IsEnabled = true;
        }

        /// <summary>
        /// Handler for when the Server address or port are changed, enables
        /// the Apply and Reset buttons so newly changed settings can be applied.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyButton.IsEnabled = ResetButton.IsEnabled = true;
        }

        /// <summary>
        /// Handler for when the "Use Global Proxy" CheckBox is checked or
        /// unchecked, enables or disables editing of the proxy settings.
        /// </summary>
        private void UseGlobalProxy_Checked(object sender, RoutedEventArgs e)
        {
            ProxySettings.IsEnabled = UseGlobalProxy.IsChecked.Value;

            // Unchecking applies None at once, keeping the other fields. An unparsable port is
            // sent as 0. Checking only enables editing, and the type is applied via Apply.
            if (!UseGlobalProxy.IsChecked.Value)
            {
                int port = 0;
                int.TryParse(Port.Text, out port);
                shaimCore.SetProxyInfo(ShaimProxyType.None, Server.Text, port, Username.Text, Password.Password);
            }
        }

        private void SkinButton_Click(object sender, RoutedEventArgs e)
        {
            // Each click opens another non-modal editor, each merging its own sandbox dictionary.
            SkinEditor sw = new SkinEditor();
            sw.Show();
        }
    }
}
