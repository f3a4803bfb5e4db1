using System;

namespace renvevio.shaim
{
  /// <summary>The account password given does not match the account.</summary>
  [Serializable]
  public class BadPasswordException : Exception
  {
    public BadPasswordException()
      : base("The account password is wrong")
    {
    }
  }

  /// <summary>A plugin does not implement the requested operation.</summary>
  [Serializable]
  public class ShaimNotImplementedException : NotImplementedException
  {
    public ShaimNotImplementedException(IPlugin plugin)
      : base(plugin.PluginInfo.Name + " does not implement this operation")
    {
    }
  }
}
