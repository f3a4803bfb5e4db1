namespace DefaultUI
{
	/// <summary>
	/// What an <see cref="ItemEntryWindow"/> asks the name of
	/// </summary>
	internal enum EntryWindowPurpose
	{
		/// <summary>
		/// As the first member, ChatRoom is the enum's default (zero) value.
		/// </summary>
		ChatRoom,
		Conversation,
		Group
	}
}
