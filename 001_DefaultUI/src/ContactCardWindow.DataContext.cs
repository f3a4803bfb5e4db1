using System.Windows;

using renvevio.shaim;

namespace DefaultUI {
	public partial class ContactCardWindow {
		/// <summary>
		/// The card shows the meta contact it is given as its data context (the conversation window and the
		/// contact list both give it so).
		/// </summary>
		private void ContactCardWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
			// Any data context that is not a MetaContact reaches ShowCardFor as null.
			ShowCardFor(e.NewValue as MetaContact);
		}
	}
}
