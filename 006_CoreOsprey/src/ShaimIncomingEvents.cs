/*
 * Carriers for what protocols report to the user interface: messages, delivery failures,
 * connection progress and errors, contact changes, typing, invitations, chat membership and
 * questions for the user. Each class derives from ShaimIncomingEvent and declares a nested Handler
 * delegate that takes exactly its own type, which fits dispatch by exact type. They are mostly
 * settable property bags that the protocol fills before raising and that handlers read. A few set
 * defaults or own collections: the received-message timestamp, the list of contact changes and the
 * table of decision callbacks.
 */
using System;
using System.Collections.Generic;

namespace renvevio.shaim
{
  public class ShaimMessageReceivedEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimMessageReceivedEvent evnt);

    public ShaimMessageReceivedEvent()
    {
      // The stamp is the local clock when the event object is created, not when the network
      // delivered the message; a protocol that knows the real send time can overwrite it through
      // the setter.
      Timestamp = DateTime.Now;
    }

    public ShaimContact Contact { get; set; }
    public ChatRoom ChatRoom { get; set; }
    public string Message { get; set; }
    public MessageFlags Flags { get; set; }
    public DateTime Timestamp { get; set; }
  }

  /// <summary>A message the user sent (<see cref="ShaimMessageSentEvent.UniqueId"/>) could not be delivered.</summary>
  public class ShaimMessageUndeliverableEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimMessageUndeliverableEvent evnt);

    public Guid TriggeringEventId { get; set; }
    public MessageUndeliverableReason Reason { get; set; }
  }

  public class ShaimConnectionCompleteEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimConnectionCompleteEvent evnt);

    public IProtocolPlugin Plugin { get; set; }
  }

  public class ShaimConnectionFailedEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimConnectionFailedEvent evnt);

    public IProtocolPlugin Plugin { get; set; }
    public ShaimProtocolError Error { get; set; }
  }

  public class ShaimProtocolErrorEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimProtocolErrorEvent evnt);

    public IProtocolPlugin Plugin { get; set; }
    public ShaimProtocolError Error { get; set; }
  }

  public class ShaimConnectionStatusUpdateEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimConnectionStatusUpdateEvent evnt);

    public IProtocolPlugin Plugin { get; set; }
    public string Message { get; set; }
    public double PercentDone { get; set; }
  }

  /// <summary>One contact's change in a <see cref="ShaimContactUpdateEvent"/>.</summary>
  public class ContactChange
  {
    public ContactChange(ShaimContact contact, ContactChangeTypes type)
    {
      Contact = contact;
      // Both values are fixed once constructed; a second change to the same contact is reported
      // with another ContactChange.
      Type = type;
    }

    public ShaimContact Contact { get; private set; }
    public ContactChangeTypes Type { get; private set; }
  }

  public class ShaimContactUpdateEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimContactUpdateEvent evnt);

    /// <summary>
    /// The list is created with the event and handed out without copying, so a protocol adds
    /// ContactChange entries to it directly. One event can report several contacts, and one entry's
    /// Type may combine flags, e.g. Status | StatusMessage.
    /// </summary>
    private readonly List<ContactChange> changes = new List<ContactChange>();

    public List<ContactChange> Changes
    {
      get { return changes; }
    }
  }

  public class ShaimTypingNotificationReceivedEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimTypingNotificationReceivedEvent evnt);

    public ShaimContact Contact { get; set; }
    public ShaimTypingNotification Notification { get; set; }
  }

  public class ShaimFileTransferInvitationEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimFileTransferInvitationEvent evnt);

    public string FileName { get; set; }
    public long FileSize { get; set; }
    public ShaimFileTransfer FileTransfer { get; set; }
    public string Message { get; set; }
  }

  public class ShaimChatRoomInvitationEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimChatRoomInvitationEvent evnt);

    public ChatRoom ChatRoom { get; set; }
    public ShaimContact Inviter { get; set; }
    public string Message { get; set; }
  }

  public class ShaimChatRoomCreatedEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimChatRoomCreatedEvent evnt);

    public ChatRoom ChatRoom { get; set; }
  }

  public class ShaimContactJoinedLeftChatEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimContactJoinedLeftChatEvent evnt);

    public ChatRoom ChatRoom { get; set; }
    public ShaimContact Contact { get; set; }
    /// <summary>
    /// One event type serves both directions: true when the contact left the room, false when it
    /// joined.
    /// </summary>
    public bool HasLeftRoom { get; set; }
  }

  public class ShaimDirectConnectionInvitationEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimDirectConnectionInvitationEvent evnt);

    public ShaimContact Contact { get; set; }
    public string Message { get; set; }
  }

  /// <summary>A protocol asks the user to decide; the UI calls the handler in Responses for the answer.</summary>
  public class ShaimRequestDecisionEvent : ShaimIncomingEvent
  {
    public delegate void Handler(ShaimRequestDecisionEvent evnt);

    public delegate void ResponseHandler(object data);

    public enum UserOption
    {
      YesNo
    }

    public enum Decision
    {
      Yes,
      No
    }

    /// <summary>
    /// Holds one callback per Decision. Entries are added through Responses before the event is
    /// raised. A decision with no entry has no callback, so the reader should look it up with
    /// TryGetValue or ContainsKey, because the Dictionary indexer throws KeyNotFoundException for a
    /// missing key.
    /// </summary>
    private readonly Dictionary<Decision, ResponseHandler> responses = new Dictionary<Decision, ResponseHandler>();

    public UserOption AvailableOptions { get; set; }
    public object Data { get; set; }
    public string Caption { get; set; }
    public string Message { get; set; }
    public bool ShowModal { get; set; }

    public Dictionary<Decision, ResponseHandler> Responses
    {
      get { return responses; }
    }
  }
}
