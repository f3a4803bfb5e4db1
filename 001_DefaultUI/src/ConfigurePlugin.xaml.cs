/*
 * Modal dialog that edits one plugin's settings. The constructor loads the plugin's prompts from
 * the core into the Options control. OK writes the edited prompts back through the core and closes
 * with DialogResult true; Cancel closes with false and saves nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using renvevio.shaim;

namespace DefaultUI
{
    /// <summary>
    /// Interaction logic for ConfigurePlugin.xaml
    /// </summary>
    internal partial class ConfigurePlugin : Window
    {
        ICore _core;
        ShaimFunctionalityInfo _plugin;

        public ConfigurePlugin(ICore core, ShaimFunctionalityInfo plugin)
        {
            InitializeComponent();
            _core = core;
            _plugin = plugin;

            Title = _plugin.PluginInfo.Name;
            // The resource string is a format pattern whose {0} receives the plugin name.
            OptionsBox.Header = string.Format(FindResource("PluginConfigTitle") as string, _plugin.PluginInfo.Name);
            Options.DataPrompts = _core.LoadFunctionalitySettings(_plugin);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            _core.SaveFunctionalitySettings(_plugin, Options.DataPrompts);
            this.DialogResult = true;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void FileBrowseButton_Click(object sender, RoutedEventArgs e)
        {

        }

    }
}
