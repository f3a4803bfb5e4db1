/*
 * Base for contact list windows: it stores the core, an optional parent list and the toolbar
 * location number passed in by the subclass. Each contact and buddy change method forwards to
 * parent when one is set, and otherwise rebuilds the display through LoadContacts.
 */
using System.Windows;
using System.Windows.Controls;

using renvevio.shaim;

namespace DefaultUI {
	/// <summary>
	/// Abstract base class for UI elements which implement contact visualization and proxy methods.
	/// </summary>
	public partial class IContactList : UIWindow {
		protected ICore core;
		protected IContactList parent = null;
		protected int buttonInstanceID;

		/// <summary>
		/// Constructor.
		/// </summary>
		public IContactList(int instance, ICore coreobj) {
			buttonInstanceID = instance;
			core = coreobj;
			// The WindowStyle key must already be in the application resources when any list is
			// constructed, because FindResource throws when a key is missing.
			Style = Application.Current.FindResource("WindowStyle") as Style;

			InitializeComponent();
		}

		public virtual void AddContact(MetaContact metacontact) {
			if(parent != null) {
				parent.AddContact(metacontact);
				return;
			}
			LoadContacts();
		}

		public virtual void AddBuddy(MetaContact metacontact, ShaimContact buddy) {
			if(parent != null) {
				parent.AddBuddy(metacontact, buddy);
				return;
			}
			LoadContacts();
		}

		public virtual void RemoveContact(MetaContact metacontact) {
			if(parent != null) {
				parent.RemoveContact(metacontact);
				return;
			}
			LoadContacts();
		}

		public virtual void RemoveBuddy(MetaContact metacontact, ShaimContact buddy) {
			if(parent != null) {
				parent.RemoveBuddy(metacontact, buddy);
				return;
			}
			LoadContacts();
		}

		public virtual void UpdateContact(MetaContact metacontact) {
			if(parent != null) {
				parent.UpdateContact(metacontact);
				return;
			}
			LoadContacts();
		}

		public virtual void UpdateBuddy(MetaContact metacontact, ShaimContact buddy) {
			if(parent != null) {
				parent.UpdateBuddy(metacontact, buddy);
				return;
			}
			LoadContacts();
		}
	}
}
