/*
 * Runs the preferences window. The constructor fills every tab through the walker methods while
 * initializing is true. The change handlers then write edited values back by calling UpdateSource
 * on the nearest PreferenceBinding found on the control or one of its ancestors.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

using renvevio.shaim;

using shaimcore = renvevio.shaim.Core;

namespace DefaultUI {
	/// <summary>
	/// Interaction logic for PreferenceScreen.xaml
	/// </summary>
	public partial class PreferenceScreen : UIWindow {
		bool initializing = true;

		/// <summary>
		/// Constructor.
		/// </summary>
		public PreferenceScreen() {
			InitializeComponent();
			Style = Application.Current.FindResource("LightWindowStyle") as Style;

			// While initializing is true, the handlers below skip writing back the values the
			// walkers are setting.
			initializing = true;
			SkinWalker();
			LogicWalker();
			GeneralWalker();
      PopupsWalker();
			DevicesWalker();
			initializing = false;
		}

		#region Event Handlers
		/// <summary>
		/// Each preference checkbox with an unsaved change saves itself, and every successful save
		/// makes the parent preference screen reload its preferences.
		/// </summary>
		private void leaveCheckBoxes(object sender, RoutedEventArgs e) {
			foreach(TabItem tab in TabCollectionList.Items) {
				Panel panel = (tab.Content as Panel);
				foreach(Object child in panel.Children) {
					if(child is UIPrefCheckBox) {
						if((child as UIPrefCheckBox).SaveDirtyPreference()) {
							ParentPreferenceScreen.LoadPreferences();
						}
					}
				}
			}
		}

		private void TextBox_LostFocus(object sender, RoutedEventArgs e) {
			if(!initializing) {
				BindingExpression bindingExpr = GetPreferenceBindingExpression(sender, TextBox.TextProperty);
				if(bindingExpr != null) {
					bindingExpr.UpdateSource();
				}
			}
		}

		private void Slider_DragCompleted(object sender, DragCompletedEventArgs e) {
			if(!initializing) {
				BindingExpression bindingExpr = GetPreferenceBindingExpression(sender, Slider.ValueProperty);
				if(bindingExpr != null) {
					bindingExpr.UpdateSource();
				}
			}
		}

		private void ItemsControl_TextChanged(object sender, TextChangedEventArgs e) {
			if(!initializing) {
				ItemsControl itemsControl = sender as ItemsControl;
				BindingExpression bindingExpr = null;
				// The IsChecked binding is tried only when the control has items; if it is absent,
				// the SelectedIndex binding is used instead.
				if(itemsControl.Items.Count > 0) {
					bindingExpr = itemsControl.GetBindingExpression(ToggleButton.IsCheckedProperty);
				}
				if(bindingExpr == null) {
					bindingExpr = itemsControl.GetBindingExpression(ComboBox.SelectedIndexProperty);
				}
				if(bindingExpr != null) {
					bindingExpr.UpdateSource();
				}
			}
		}
		#endregion

		/// <summary>
		/// Walks up the visual tree from item and returns the first binding on property whose
		/// ParentBinding is a PreferenceBinding. Ordinary bindings are passed over, and null means
		/// none was found up to the root.
		/// </summary>
		BindingExpression GetPreferenceBindingExpression(object item, DependencyProperty property) {
			FrameworkElement element = item as FrameworkElement;
			while(element != null) {
				BindingExpression bindingExpr = element.GetBindingExpression(property);
				if(bindingExpr != null) {
					PreferenceBinding prefBinding = (bindingExpr.ParentBinding as PreferenceBinding);
					if(prefBinding != null) {
						return bindingExpr;
					}
				}
				element = (VisualTreeHelper.GetParent(element) as FrameworkElement);
			}
			return null;
		}
	}
}
