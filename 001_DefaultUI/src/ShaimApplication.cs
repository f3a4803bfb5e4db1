using System.Windows;

namespace DefaultUI {
	/// <summary>
	/// The WPF application object that the UI set runs inside the Shaim core's process.
	/// </summary>
	public class ShaimApplication : Application {
	}
}
