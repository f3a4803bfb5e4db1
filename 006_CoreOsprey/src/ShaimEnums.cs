using System;

namespace renvevio.shaim
{
  /// <summary>How important a log line is; lines under the core's level are dropped.</summary>
  public enum ShaimLogLevel
  {
    Debug,
    Low,
    Medium,
    Warning,
    Error
  }

  /// <summary>Where a functionality plugin's handlers stand in an event chain.</summary>
  public enum FunctionalityPluginPriority
  {
    Any,
    FirstAfterSource,
    FirstBeforeEndpoint,
    Top = FirstAfterSource,
    Normal = Any,
    Medium = Any
  }

  public enum ShaimProxyType
  {
    None,
    Socks5,
    Connect
  }

  /// <summary>The windows a UI set shows on request.</summary>
  public enum UIElement
  {
    ContactList,
    Preferences
  }

  [Flags]
  public enum ContactStatus
  {
    Unknown = 0,
    Offline = 1,
    Online = 2,
    Available = Online,
    Away = 4,
    Idle = 8,
    Invisible = 16,
    Typing = 32
  }

  /// <summary>What changed about a contact in a <see cref="ShaimContactUpdateEvent"/>.</summary>
  [Flags]
  public enum ContactChangeTypes
  {
    None = 0,
    Status = 1,
    Availability = Status,
    StatusMessage = 2,
    Message = StatusMessage,
    Info_Changed = StatusMessage
  }

  /// <summary>What a protocol asks of the server in <see cref="IContactListProtocol.EditContact"/>.</summary>
  public enum ShaimContactListChangeTypes
  {
    None,
    Alias,
    Group
  }

  /// <summary>The nature of a message.  Protocols set None (a normal message); the UI reads the rest.</summary>
  [Flags]
  public enum MessageFlags
  {
    None = 0,
    Normal = None,
    Offline = 1,
    TypingNotificationOnly = 2,
    Away = 4,
    AutoReply = Away,
    System = 8,
    Nudge = 16
  }

  public enum MessageUndeliverableReason
  {
    CannotSendMessage,
    ContactOffline,
    ContactUnrecognized
  }

  public enum ShaimProtocolError
  {
    None,
    Unknown,
    UnknownError = Unknown,
    ConnectionError,
    InvalidPassword,
    InvalidCredentials = InvalidPassword,
    ServiceUnavailable,
    SignedInElsewhere
  }

  public enum ShaimTypingNotification
  {
    Typing,
    Active = Typing,
    Holding,
    Finished
  }

  public enum ShaimButtonLocation
  {
    ContactList,
    IMWindow,
    Both
  }

  public enum ShaimButtonAction
  {
    Delegate,
    Menu
  }

  public enum ShaimMenuLocation
  {
    ContactListContactMenu,
    IMWindowContactMenu
  }

  public enum ShaimMenuSpecialType
  {
    None,
    Activity,
    Status
  }

  public enum ContactGroupSorting
  {
    None,
    Alpha,
    Status
  }

  public enum MetaContactSorting
  {
    None,
    Alpha,
    Status
  }
}
