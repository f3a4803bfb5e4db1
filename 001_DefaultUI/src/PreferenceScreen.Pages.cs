using System;
using System.Windows;
using System.Windows.Controls;

using renvevio.shaim;

namespace DefaultUI {
	/// <summary>
	/// The preference pages, the skin editor and the functionality plug-ins' configuration.
	/// </summary>
	public partial class PreferenceScreen {
		private void PreferenceScreen_Loaded(object sender, RoutedEventArgs e) {
			// Read when the screen loads, so plug-ins installed later need the screen to open
			// again.
			PluginList.ItemsSource = DefaultUISet.Core.ListInstalledFunctionalityPlugins();
		}

		/// <summary>
		/// Opens the preference page named by the button's Tag in a window of its own.
		/// </summary>
		private void OpenPage_Click(object sender, RoutedEventArgs e) {
			// The button's Tag must hold the Type of a Page that has a parameterless constructor.
			// Otherwise page is null and the next line throws.
			Page page = Activator.CreateInstance((Type)(sender as Button).Tag) as Page;
			Window host = new Window();
			host.Title = page.Title;
			host.Content = page;
			host.Width = 400;
			host.Height = 350;
			host.Owner = this;
			host.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			// The page window is not modal, so several pages can be open at once. As owned
			// windows, they stay above this screen and close with it.
			host.Show();
		}

		private void SkinEditor_Click(object sender, RoutedEventArgs e) {
			SkinEditor editor = new SkinEditor();
			editor.Owner = this;
			editor.Show();
		}

		private void PluginList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			ShaimFunctionalityInfo info = PluginList.SelectedItem as ShaimFunctionalityInfo;
			IShaimConfigObject config = info == null ? null : info.PluginInfo.Config;
			// Configure is enabled only when the plug-in has options. Custom is enabled only when
			// the plug-in has its own configuration window.
			ConfigureButton.IsEnabled = config != null && config.ConfigurationOptions.Count > 0;
			CustomButton.IsEnabled = config != null && info.PluginInfo.HasCustomConfiguration;
		}

		/// <summary>
		/// The plug-in's options as prompts.
		/// </summary>
		private void ConfigureButton_Click(object sender, RoutedEventArgs e) {
			// Reached only with a selection, because the button is disabled otherwise.
			ConfigurePlugin configure = new ConfigurePlugin(DefaultUISet.Core, PluginList.SelectedItem as ShaimFunctionalityInfo);
			configure.Owner = this;
			configure.ShowDialog();
		}

		/// <summary>
		/// The plug-in's own configuration window.
		/// </summary>
		private void CustomButton_Click(object sender, RoutedEventArgs e) {
			(PluginList.SelectedItem as ShaimFunctionalityInfo).PluginInfo.Config.ShowCustomConfiguration(DefaultUISet.Core);
		}
	}
}
