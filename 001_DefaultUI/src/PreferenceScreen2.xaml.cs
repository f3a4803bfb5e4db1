using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using renvevio.shaim;

namespace DefaultUI {
	/// <summary>
	/// The preference check boxes, the preference pages and the functionality plug-ins' configuration.
	/// </summary>
	public partial class PreferenceScreen {
		/// <summary>
		/// The UIPrefCheckBoxes of the tabs with the DefaultUISet property each stands for.
		/// </summary>
		Dictionary<UIPrefCheckBox, PropertyInfo> CheckBoxList {
			get {
				Dictionary<UIPrefCheckBox, PropertyInfo> boxes = new Dictionary<UIPrefCheckBox, PropertyInfo>();
				foreach(TabItem tab in TabCollectionList.Items) {
					foreach(object child in (tab.Content as Panel).Children) {
						if(child is UIPrefCheckBox) {
							boxes.Add(child as UIPrefCheckBox, (child as UIPrefCheckBox).PreferenceProperty);
						}
					}
				}
				return boxes;
			}
		}

		/// <summary>
		/// The check boxes of popup notifications; DefaultUI shows none.
		/// </summary>
		readonly Dictionary<UIPrefCheckBox, PropertyInfo> PopupsList = new Dictionary<UIPrefCheckBox, PropertyInfo>();

		/// <summary>
		/// The preference screen the UI set shows, which a changed preference reloads.
		/// </summary>
		PreferenceScreen ParentPreferenceScreen {
			get { return DefaultUISet.PreferenceScreen; }
		}

		/// <summary>
		/// Shows the preferences again as they are now.
		/// </summary>
		public void LoadPreferences() {
			initializing = true;
			listSkins.Items.Clear();
			SkinWalker();
			LogicWalker();
			GeneralWalker();
			PopupsWalker();
			DevicesWalker();
			initializing = false;
		}

		private void PreferenceScreen_Loaded(object sender, RoutedEventArgs e) {
			PluginList.ItemsSource = DefaultUISet.Core.ListInstalledFunctionalityPlugins();
		}

		/// <summary>
		/// Opens the preference page named by the button's Tag in a window of its own.
		/// </summary>
		private void OpenPage_Click(object sender, RoutedEventArgs e) {
			Page page = Activator.CreateInstance((Type)(sender as Button).Tag) as Page;
			Window host = new Window();
			host.Title = page.Title;
			host.Content = page;
			host.Width = 400;
			host.Height = 350;
			host.Owner = this;
			host.WindowStartupLocation = WindowStartupLocation.CenterOwner;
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
			ConfigureButton.IsEnabled = config != null && config.ConfigurationOptions.Count > 0;
			CustomButton.IsEnabled = config != null && info.PluginInfo.HasCustomConfiguration;
		}

		/// <summary>
		/// The plug-in's options as prompts.
		/// </summary>
		private void ConfigureButton_Click(object sender, RoutedEventArgs e) {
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
