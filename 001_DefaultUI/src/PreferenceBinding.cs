using System.Windows.Data;

namespace DefaultUI {
	/// <summary>
	/// Binds a preference control to a property of the running DefaultUISet.  The preference screen
	/// writes it back itself (UpdateSource) when the user leaves the control.
	/// </summary>
	public class PreferenceBinding : Binding {
		public PreferenceBinding(string path)
			: base(path) {
			Source = DefaultUISet.Ref;
			Mode = BindingMode.TwoWay;
			UpdateSourceTrigger = UpdateSourceTrigger.Explicit;
		}
	}
}
