using System;

namespace DefaultUI {
	/// <summary>
	/// A meta contact's display name with the account name of its primary contact; sorts by display name.
	/// </summary>
	public class ContactName : IComparable {
		public ContactName(string displayName, string accountName) {
			DisplayName = displayName;
			AccountName = accountName;
		}

		public string DisplayName { get; private set; }
		public string AccountName { get; private set; }

		public int CompareTo(object obj) {
			ContactName other = obj as ContactName;
			return other == null ? -1 : string.Compare(DisplayName, other.DisplayName, StringComparison.CurrentCultureIgnoreCase);
		}

		public override string ToString() {
			return DisplayName;
		}
	}
}
