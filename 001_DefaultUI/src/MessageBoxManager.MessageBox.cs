using System.Windows;

namespace DefaultUI {
	/// <summary>
	/// The message boxes of the protocols as the registry keeps them.
	/// </summary>
	public partial class MessageBoxManager {
		/// <summary>
		/// The button sets of a message box, in the order of the button location tables.
		/// </summary>
		public enum MessageBoxButton {
			/// <summary>
			/// Each value is a row index into ButtonDefaults and RequireRespond, so the order must
			/// match the rows 0 to 7.
			/// </summary>
			OK,
			OKCancel,
			AbortRetryIgnore,
			YesNoCancel,
			YesNo,
			RetryCancel,
			CancelTryContinue,
			Help
		}

		/// <summary>
		/// A message box a protocol opened.
		/// </summary>
		public class MessageBox {
			public readonly MessageBoxResponse Response = new MessageBoxResponse();
		}

		/// <summary>
		/// Which buttons a message box shows, which one is the default, and whether it must be answered.
		/// </summary>
		public class MessageBoxResponse {
			/// <summary>
			/// Null means RegisterWindow fills it from the defaults of buttonType.
			/// </summary>
			public bool[] buttonLocations;
			public MessageBoxButton buttonType;
			public MessageBoxResult resultDefaultButton;
			public bool requireRespond;
		}
	}
}
