using System.Reflection;
using System.Windows.Controls;

namespace DefaultUI {
	/// <summary>
	/// A check box of the preference screen that stands for a bool property of DefaultUISet.
	/// </summary>
	public class UIPrefCheckBox : CheckBox {
		/// <summary>
		/// The name of the DefaultUISet property.
		/// </summary>
		public string Preference { get; set; }

		internal PropertyInfo PreferenceProperty {
			get { return typeof(DefaultUISet).GetProperty(Preference); }
		}

		/// <summary>
		/// Writes the box's state to its property where the two differ.
		/// </summary>
		/// <returns>Whether the preference changed.</returns>
		public bool SaveDirtyPreference() {
			bool value = IsChecked == true;
			if((bool)PreferenceProperty.GetValue(DefaultUISet.Ref, null) == value) {
				return false;
			}
			PreferenceProperty.SetValue(DefaultUISet.Ref, value, null);
			return true;
		}
	}
}
