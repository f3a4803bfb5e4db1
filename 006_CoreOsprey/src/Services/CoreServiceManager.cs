using System.Collections.Generic;

namespace renvevio.shaim.Services
{
  /// <summary>The services the core offers the plugins.</summary>
  public class CoreServiceManager
  {
    private readonly List<IMessageFormatter> formatters = new List<IMessageFormatter>();

    public void RegisterMessageFormatter(IMessageFormatter formatter)
    {
      lock (formatters) {
        formatters.Add(formatter);
      }
    }

    /// <summary>Runs a message through every registered formatter, in the order they registered.</summary>
    public string FormatMessage(string message)
    {
      lock (formatters) {
        foreach (IMessageFormatter formatter in formatters) {
          message = formatter.FormatMessage(message);
        }
      }
      return message;
    }
  }
}
