using System;

namespace renvevio.shaim
{
  /// <summary>Every plugin the core loads.</summary>
  public interface IPlugin : IDisposable
  {
    ShaimPluginInfo PluginInfo { get; }
  }

  /// <summary>A plugin that connects an account to an IM network.</summary>
  public interface IProtocolPlugin : IPlugin, IComparable
  {
    bool EnableLogging { get; set; }
    void Connect(ShaimProtocolInfo info, string accountPassword);
    void ReconnectExistingSession();
    string Username { get; }
    bool IsConnected { get; }
    string UsernameFormatter(string input);
  }

  /// <summary>A background plugin that acts on Shaim events.</summary>
  public interface IFunctionalityPlugin : IPlugin
  {
    FunctionalityPluginPriority Placement { get; }
    bool IsInactive { get; }
    void Activate();
  }

  /// <summary>A user interface set.</summary>
  public interface IUIPlugin : IPlugin
  {
    event EventHandler InitializationComplete;
    void Initialize();
    void ShowObject(UIElement element);
    IUIDispatcher CreateDispatcher();
    void AddToolbarButton(ShaimToolbarButton item);
  }

  public delegate void DispatcherDelegate(object[] args);

  /// <summary>Runs code on the thread of the user interface.</summary>
  public interface IUIDispatcher
  {
    void Invoke(DispatcherDelegate method, params object[] args);
    void BeginInvoke(DispatcherDelegate method, params object[] args);
  }

  /// <summary>The configuration object a plugin names with <see cref="ShaimPluginConfigObjectAttribute"/>.</summary>
  public interface IShaimConfigObject
  {
    string PreferenceCategory { get; }
    System.Collections.ObjectModel.ReadOnlyCollection<ShaimPluginOption> ConfigurationOptions { get; }
    void ShowCustomConfiguration(ICore shaimCore);
  }
}
