namespace DefaultUI
{
    /// <summary>
    /// What an <see cref="OutgoingInviteWindow"/> invites a contact to.
    /// </summary>
    internal enum OutgoingInvitationType
    {
        ChatRoom,
        ChatInvite = ChatRoom,
        FileTransfer
    }
}
