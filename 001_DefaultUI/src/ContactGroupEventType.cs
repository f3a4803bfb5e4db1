using renvevio.shaim;

namespace DefaultUI
{
	/// <summary>
	/// What the user asked of a group in the contact list
	/// </summary>
	public enum ContactGroupEventType
	{
		AddContact,
		RenameGroup
	}

	/// <summary>
	/// Carries the group a context-menu command was chosen on, and which command it was.
	/// </summary>
	public delegate void ContactGroupEventHandler(ContactGroup item, ContactGroupEventArgs e);
}
