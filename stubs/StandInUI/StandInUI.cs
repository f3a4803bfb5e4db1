// Stand-in UI set: a plain IUIPlugin that lets the Shaim core start where the WPF DefaultUI cannot run
// (Mono on Linux).  Selected by Prefs.xml shaim/Core/UISet = StandInUI.dll.  It shows nothing; it logs.
using System;

using renvevio.shaim;

[assembly: ShaimUIPluginData(typeof(StandInUI.StandInUISet), "StandInUI", "Stand-in UI set that shows nothing", "Shaim")]

namespace StandInUI
{
  public class StandInUISet : IUIPlugin
  {
    private readonly ICore core;

    public event EventHandler InitializationComplete;

    public StandInUISet(ICore core)
    {
      this.core = core;
    }

    public ShaimPluginInfo PluginInfo
    {
      get { return core.FindPluginInfoByCaller(); }
    }

    public void Initialize()
    {
      core.LogMessage(this, ShaimLogLevel.Debug, "Stand-in UI set initialized");
      if (InitializationComplete != null) {
        InitializationComplete(this, EventArgs.Empty);
      }
    }

    public void ShowObject(UIElement element)
    {
      core.LogMessage(this, ShaimLogLevel.Debug, "Stand-in UI set asked to show {0}", element);
    }

    public IUIDispatcher CreateDispatcher()
    {
      return new DirectDispatcher();
    }

    public void AddToolbarButton(ShaimToolbarButton item)
    {
      core.LogMessage(this, ShaimLogLevel.Debug, "Stand-in UI set got a toolbar button: {0}", item.Tooltip);
    }

    public void Dispose()
    {
    }

    // Runs the code at once, on the caller's thread.
    private class DirectDispatcher : IUIDispatcher
    {
      public void Invoke(DispatcherDelegate method, params object[] args)
      {
        method(args);
      }

      /// <summary>
      /// Runs the method before returning, unlike WPF's Dispatcher.BeginInvoke, which queues it for
      /// the dispatcher's thread.
      /// </summary>
      public void BeginInvoke(DispatcherDelegate method, params object[] args)
      {
        method(args);
      }
    }
  }
}
