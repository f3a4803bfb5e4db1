namespace renvevio.shaim
{
  /// <summary>An event passed along a chain of handlers by the core.  Dispatch is by exact type.</summary>
  public abstract class ShaimEvent
  {
    private bool handled;

    /// <summary>A handler that sets this holds the event back from the rest of the chain
    /// until it calls <see cref="ICore.ResumeShaimEvent"/>.</summary>
    public bool Handled
    {
      get { return handled; }
      set { handled = value; }
    }

    public void ResetHandledStatus()
    {
      handled = false;
    }
  }

  /// <summary>An event that travels from a protocol to the user interface.</summary>
  public abstract class ShaimIncomingEvent : ShaimEvent
  {
  }

  /// <summary>An event that travels from the user interface to the protocols.</summary>
  public abstract class ShaimOutgoingEvent : ShaimEvent
  {
  }
}
