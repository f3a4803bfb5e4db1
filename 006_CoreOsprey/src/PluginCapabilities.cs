namespace renvevio.shaim
{
  /// <summary>A protocol that publishes the user's extended information.</summary>
  public interface IUserInfoPlugin
  {
    void SetUserInfo(string information);
  }

  /// <summary>A protocol that can show the user as away.</summary>
  public interface IAwayMessagePlugin
  {
    void SetAwayMessage();
    void SetAwayMessage(string message);
    void RemoveAwayMessage();
  }

  /// <summary>A protocol that can show the user as idle.</summary>
  public interface IIdleTimePlugin
  {
    /// <param name="minutes">Minutes idle; 0 means not idle.</param>
    void SetIdleTime(ref int minutes);
  }

  /// <summary>A protocol that sends typing notifications.</summary>
  public interface ITypingNotificationPlugin
  {
    void SendTypingNotification(ShaimContact contact, ShaimTypingNotification notification);
  }

  /// <summary>A protocol that sends and receives files.</summary>
  public interface IFileTransferPlugin
  {
    ShaimFileTransfer SendFile(ShaimContact recipient, string filename, string message);
    void AcceptFileTransfer(ShaimFileTransfer transfer);
    void CancelFileTransfer(ShaimFileTransfer transfer);
  }

  /// <summary>A protocol whose server stores the contact list.</summary>
  public interface IContactListProtocol
  {
    void AddGroup(string groupname);
    void AddContact(string account, string alias, string groupname);
    void RenameGroup(string oldgroupname, string newgroupname);
    void SetAlias(ShaimContact contact, string alias);
    void EditContact(ShaimContact contact, ShaimContactListChangeTypes change);
    void RemoveGroup(string groupname);
    void RemoveContact(ShaimContact contact);
  }

  /// <summary>A protocol with chat rooms.</summary>
  public interface IChatProtocolPlugin
  {
    void JoinChat(string roomname);
    void LeaveChat(ChatRoom room);
    void AcceptChatInvitation(ChatRoom room);
    void CancelChatInvitation(ChatRoom room);
    void InviteToChat(ChatRoom room, ShaimContact contact, string message);
  }

  /// <summary>A protocol with direct (peer to peer) connections.</summary>
  public interface IDirectConnectionPlugin
  {
    void AcceptDirectConnection(ShaimDirectConnectionInvitationEvent evnt);
    void CancelDirectConnection(ShaimDirectConnectionInvitationEvent evnt);
  }

  /// <summary>The message input control of a conversation.</summary>
  public interface IShaimInputControl
  {
  }
}
