using System;

namespace renvevio.shaim
{
  /// <summary>The user sends a message to a contact or a chat room.</summary>
  public class ShaimMessageSentEvent : ShaimOutgoingEvent
  {
    public delegate void Handler(ShaimMessageSentEvent evnt);

    public ShaimMessageSentEvent()
    {
      Timestamp = DateTime.Now;
      UniqueId = Guid.NewGuid();
    }

    public ShaimContact Contact { get; set; }
    public ChatRoom ChatRoom { get; set; }
    public string Message { get; set; }
    public DateTime Timestamp { get; set; }
    public Guid UniqueId { get; private set; }
  }

  /// <summary>Signs one protocol out, or all of them where Target is null.</summary>
  public class ShaimSignOutEvent : ShaimOutgoingEvent
  {
    public delegate void Handler(ShaimSignOutEvent evnt);

    public IProtocolPlugin Target { get; set; }
  }
}
