using System;
using System.Windows;
using System.Windows.Threading;

namespace DefaultUI {
	/// <summary>
	/// The WPF application object that the UI set runs inside the Shaim core's process.
	/// </summary>
	public class ShaimApplication : Application {
		/// <summary>
		/// WPF queues Startup at Send priority when the object is made, ahead of the UI set's starter (Normal) that merges
		/// the language and skin and queues the merging of the listed skins (Normal); Startup is raised after them (Background),
		/// so that the first window finds their resources.
		/// </summary>
		protected override void OnStartup(StartupEventArgs e) {
			Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => base.OnStartup(e)));
		}
	}
}
