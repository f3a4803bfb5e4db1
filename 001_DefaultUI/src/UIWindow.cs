using System.Windows;

namespace DefaultUI {
	/// <summary>
	/// A top-level window of the UI set, which DefaultUISet puts on screen on request.
	/// </summary>
	public class UIWindow : Window {
		/// <summary>
		/// Shows the window, restored and in front.
		/// </summary>
		public void ShowElement() {
			Show();
			if(WindowState == WindowState.Minimized) {
				WindowState = WindowState.Normal;
			}
			Activate();
		}
	}
}
