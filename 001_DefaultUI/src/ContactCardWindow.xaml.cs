using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

using renvevio.shaim;

namespace DefaultUI {
	/// <summary>
	/// Interaction logic for ContactCardWindow.xaml
	/// </summary>
	public partial class ContactCardWindow : IContactList {
		/// <summary>
		/// Stays null until ShowCardFor is given a non-null contact.
		/// </summary>
		MetaContact _contact;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="core">Protocol object core.</param>
		public ContactCardWindow(ICore core)
			: base(0, core) {

			InitializeComponent();
		}

		/// <summary>
		/// Forms the ContactCardWindow.
		/// </summary>
		/// <param name="core">Protocol object core.</param>
		/// <param name="contact">Meta-contact for whom to create a card.</param>
		public ContactCardWindow(ICore core, MetaContact contact)
			: base(0, core) {

			InitializeComponent();

			ShowCardFor(contact);
		}

		/// <summary>
		/// Specifies the meta-contact the card is about and puts it on screen.
		/// </summary>
		public void ShowCardFor(MetaContact contact) {
			// A null contact leaves the card unchanged: the previous contact stays and the window
			// is not shown.
			if (contact == null) { return; }

			_contact = contact;

			Uri iconuri = parent.GetPreferredBuddyIcon(_contact);
			BitmapImage bimg = new BitmapImage(iconuri);

			image_UserImage.Source = bimg;

			// The one-argument constructor never calls this, so that window stays hidden until
			// ShowCardFor is called.
			this.Show();
		}

		protected void StartConversation(object sender, RoutedEventArgs e) {
			parent.StartConversation(_contact);
			this.Close();
		}

		/// <summary>
		/// The card shows a single contact, so contact list change notifications are ignored.
		/// </summary>
		public override void AddContact(MetaContact metacontact) { }

		public override void AddBuddy(MetaContact metacontact, ShaimContact buddy) { }

		public override void RemoveContact(MetaContact metacontact) { }

		public override void RemoveBuddy(MetaContact metacontact, ShaimContact buddy) { }

		public override void UpdateContact(MetaContact metacontact) { }

		public override void UpdateBuddy(MetaContact metacontact, ShaimContact buddy) { }
	}
}
