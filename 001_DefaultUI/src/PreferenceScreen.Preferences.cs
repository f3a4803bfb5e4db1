using System.Collections.Generic;
using System.Reflection;
using System.Windows.Controls;

namespace DefaultUI {
	/// <summary>
	/// The preference check boxes, and the preferences shown again.
	/// </summary>
	public partial class PreferenceScreen {
		/// <summary>
		/// The UIPrefCheckBoxes of the tabs with the DefaultUISet property each stands for.
		/// </summary>
		Dictionary<UIPrefCheckBox, PropertyInfo> CheckBoxList {
			// Built again on every read. Each tab's content must be a Panel, and only its direct
			// children are found, so nested boxes are missed.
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
			// True while the walkers fill the controls, so changes made by loading can be told
			// apart from the user's.
			initializing = true;
			// SkinWalker adds every skin again, so the list is emptied first to avoid duplicates.
			listSkins.Items.Clear();
			SkinWalker();
			LogicWalker();
			GeneralWalker();
			PopupsWalker();
			DevicesWalker();
			initializing = false;
		}
	}
}
