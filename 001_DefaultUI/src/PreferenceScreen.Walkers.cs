/*
 * Fills the preference panels from DefaultUISet.Ref when the screen is built. The skin panel falls
 * back to 362 by 400 when the stored size is NaN or zero, lists the skin names and selects the
 * current one. The general and popup tabs read each checkbox's property through reflection.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Resources;

using renvevio.shaim;

namespace DefaultUI {
	public partial class PreferenceScreen {
		private void SkinWalker() {
			double width;

      width = DefaultUISet.Ref.PreferencesWindowX;
			if(double.IsNaN(width) || (width == 0.0)) { SkinPanel.Width = 362.0; }
			else { SkinPanel.Width = width; }
			SkinPanel.Height = (DefaultUISet.Ref.PreferencesWindowY == 0.0)
				? 400.0
				: DefaultUISet.Ref.PreferencesWindowY;
			
			foreach(Skin skin in DefaultUISet.Ref.UISkins) {
        listSkins.Items.Add(skin.SkinName);
      }
			listSkins.SelectedIndex = DefaultUISet.Ref.CurrentSkinList;
			automDetect.IsChecked = DefaultUISet.Ref.SkinAutoDetect;
		}

		private void LogicWalker() {
			LogicPanel.Width = DefaultUISet.Ref.PreferencesWindowX;
			LogicPanel.Height = DefaultUISet.Ref.PreferencesWindowY;
		}

		private void GeneralWalker() {
			// Every mapped property must be a bool, because the cast throws on any other value or
			// on null.
			foreach(KeyValuePair<UIPrefCheckBox,PropertyInfo> pair in CheckBoxList) {
				object value = CheckBoxList[pair.Key].GetValue(DefaultUISet.Ref, null);
				pair.Key.IsChecked = new bool?((bool)value);
			}
			postbartext.SelectedIndex = DefaultUISet.Ref.ContactListPostBarTextStyle;
			notifyOnline.SelectedIndex = DefaultUISet.Ref.NotifyOnOnline;
			updatechecknow.Tag = DefaultUISet.Ref.updateCheckDialog;
		}

		void PopupsWalker() {
			foreach(var pair in PopupsList) {
				var value = PopupsList[pair.Key].GetValue(DefaultUISet.Ref, null);
				pair.Key.IsChecked = (bool) value;
			}
		}

		private void DevicesWalker() {

		}
	}
}
