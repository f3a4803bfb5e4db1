using System.Collections.Specialized;

namespace renvevio.shaim
{
  /// <summary>An away message of an account.</summary>
  public class ShaimStatusMessage
  {
    private readonly StringCollection extra = new StringCollection();

    public string Name { get; set; }

    /// <summary>The message as HTML.</summary>
    public string Message { get; set; }

    /// <summary>Flags kept with the message, e.g. AwayOnLock, AwayOnIdle.</summary>
    public StringCollection Extra
    {
      get { return extra; }
    }

    /// <summary>Lists show a message by its name.</summary>
    public override string ToString()
    {
      return Name;
    }
  }
}
