using renvevio.shaim;

namespace DefaultUI
{
	/// <summary>
	/// What the user asked of a meta contact in the contact list
	/// </summary>
	public enum MetaContactEventType
	{
		Activate,
		RaiseContactCard,
		RenameContact,
		DeleteContact
	}

	/// <summary>
	/// Raised with the meta contact the user acted on and what was asked of it.
	/// </summary>
	public delegate void MetaContactEventHandler(MetaContact item, MetaContactEventArgs e);
}
