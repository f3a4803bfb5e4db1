using System;
using System.Runtime.InteropServices;
using System.Timers;
using renvevio.shaim;
using Microsoft.Win32;

namespace WindowsStatusSetter
{
  /// <summary>
  /// Reports idle minutes to protocols and applies the status messages marked AwayOnIdle or
  /// AwayOnLock when Windows goes idle or locks.
  /// </summary>
  public class StatusSetter : IFunctionalityPlugin
  {
    #region Variables

    [DllImport("User32.dll")]
      private static extern bool GetLastInputInfo(ref LASTINPUTINFO lii);

    /// <summary>
    /// Timer period in milliseconds, so idle time is checked once a second.
    /// </summary>
    private const int RESOLUTION = 1000;
    public const int DEFAULTIDLE = 10;
    private int _idleTime = DEFAULTIDLE;

    private bool _restorestatus = true;
    private bool _setstatus;
    private ShaimStatusMessage _restoremessage;
    private bool _attached;
    private readonly ICore _core;
    private readonly Timer _timer;
    private bool _idle;
    private ShaimStatusMessage _currentStatus;

    #endregion

    public StatusSetter(ICore core)
    {
      _core = core;

      // Register for preference updates and read the current plugin prefs
      _core.PreferencesUpdated += ReadPreferences;
      // Reads the saved settings at construction so they replace the defaults above before
      // Activate.
      ReadPreferences(this, new PreferencesUpdatedEventArgs("StatusSetter", ""));

      // Timer for checking idle time
      _timer = new Timer(RESOLUTION);
      _timer.Elapsed += timer_Elapsed;
    }

    #region IFunctionalityPlugin Members

    public void Activate()
    {
      // The _attached guard keeps a second Activate from subscribing twice. Dispose unsubscribes
      // only when it is set.
      if (!_attached)
      {
        _attached = true;

        SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        _core.InternalEvent += CoreEvents;
        _core.RegisterHandler(this, new ShaimConnectionCompleteEvent.Handler(ConnectionComplete));
        _core.SignedInChanged += core_SignedInChanged;
        _core.RegisterHandler(this, new ShaimProtocolErrorEvent.Handler(ProtocolDisconnected));
        _core.AvailableStatusChanged += core_AvailableStatusChanged;

        _timer.Start();
      }
    }

    void core_SignedInChanged(object sender, EventArgs e)
    {
      if (_core.ActiveAccount == null)
      {
        _currentStatus = null;
      }
    }

    void core_AvailableStatusChanged(object sender, AvailableStatusEventArgs e)
    {
      _currentStatus = e.CurrentStatusMessage;
    }

    // Restore any idle or away settings when a protocol connects
    private void ConnectionComplete(ShaimConnectionCompleteEvent evnt)
    {
      if (_restorestatus)
      {
        // With restore on, the message saved at the last protocol error replaces the tracked one,
        // even when it is null.
        _currentStatus = _restoremessage;
      }

      // A null status leaves the account's current message as it is.
      if (_currentStatus != null && _core.ActiveAccount != null)
      {
        _core.ActiveAccount.ActiveMessage = _currentStatus;
      }

      if (_idle)
      {
        IIdleTimePlugin iplugin = evnt.Plugin as IIdleTimePlugin;

        if (iplugin != null)
        {
          // Only the newly connected protocol is told, first 0 and then the current idle minutes.
          int itime = 0;
          iplugin.SetIdleTime(ref itime);
          itime = (int) GetIdleTime().TotalMinutes;
          iplugin.SetIdleTime(ref itime);
        }
      }
    }

    // Save the status message when a protocol disconnects
    private void ProtocolDisconnected(ShaimProtocolErrorEvent evnt)
    {
      if (_restorestatus)
      {
        _restoremessage = _core.ActiveAccount.ActiveMessage;
      }
    }

    // When the timer elapses, check IdleTime and set an idle
    // or unidle state if necessary
    private void timer_Elapsed(object sender, ElapsedEventArgs e)
    {
      if (_core.IsSignedIn)
      {
        int itime = (int) GetIdleTime().TotalMinutes;

        // Events fire only on transitions: SystemIdle once when idle minutes reach the setting,
        // SystemNotIdle once when they drop below it. The cast truncates, so with a setting of 10,
        // 9 minutes 59 seconds is still not idle.
        if (itime >= _idleTime)
        {
          if (!_idle)
          {
            // CoreEvents reads this minute count back as e.Parameters[0] cast to int.
            _core.RaiseInternalEvent("SystemIdle", itime);
            _idle = true;
          }
        }
        else
        {
          if (_idle)
          {
            _core.RaiseInternalEvent("SystemNotIdle");
            _idle = false;
          }
        }
      }
    }

    // Get the time since the last input event
    private static TimeSpan GetIdleTime()
    {
      LASTINPUTINFO plii = new LASTINPUTINFO {cbSize = (uint) Marshal.SizeOf(typeof(LASTINPUTINFO))};
      GetLastInputInfo(ref plii);
      // int minus uint is computed as long, and the uint cast keeps the low 32 bits, so the gap
      // survives tick-count wrap. Example: dwTime 4294967000 and TickCount -200 (4294967096
      // unsigned) give 96 ms.
      return TimeSpan.FromMilliseconds(unchecked((uint) (Environment.TickCount - plii.dwTime)));
    }

    // Refresh the plugin's settings
    private void ReadPreferences(object sender, PreferencesUpdatedEventArgs e)
    {
      if (e.Category == "StatusSetter")
      {
        _idleTime = (int) _core.LoadSetting("StatusSetter", "idletime", DEFAULTIDLE);
        // Updates for other categories are ignored.
        _restorestatus = _core.LoadSetting("StatusSetter", "restorestatus", true);
      }
    }

    // The meat of the plugin
    private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
      if (!_core.IsSignedIn)
      {
        return; // No sense worrying if we're not on ...
      }

      /* Only change status if ...
       *
       * 1) we set it last
       * 
       * 2) the status is currently empty
       */
      if (!_setstatus && _core.ActiveAccount.ActiveMessage != null)
      {
        return;
      }

      // If we lock or disconnect
      if (e.Reason == SessionSwitchReason.SessionLock ||
          e.Reason == SessionSwitchReason.RemoteDisconnect ||
          e.Reason == SessionSwitchReason.ConsoleDisconnect)
      {
        // Set the away-on-lock message
        if (_core.ActiveAccount != null)
        {
          foreach (ShaimStatusMessage msg in _core.ActiveAccount.StatusMessages)
          {
            // The first message marked AwayOnLock wins. With none marked, the status and
            // _setstatus stay as they are.
            if (msg.Extra.Contains("AwayOnLock"))
            {
              _core.ActiveAccount.ActiveMessage = msg;
              _setstatus = true;
              break;
            }
          }
        }
      }
      // If we unlock or reconnect
      else if (e.Reason == SessionSwitchReason.SessionUnlock ||
               e.Reason == SessionSwitchReason.RemoteConnect ||
               e.Reason == SessionSwitchReason.ConsoleConnect)
      {
        // Set back to available
        _setstatus = false;

        if (_core.ActiveAccount != null)
        {
          _core.ActiveAccount.ActiveMessage = null;
        }
      }
    }

    #endregion

    public ShaimPluginInfo PluginInfo
    {
      get { return _core.FindPluginInfoByCaller(); }
    }

    #region IDisposable Members

    public void Dispose()
    {
      // Subscribed in the constructor, so it is dropped whether or not Activate ran.
      _core.PreferencesUpdated -= ReadPreferences;
      if (_attached)
      {
        SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        _core.InternalEvent -= CoreEvents;
        _core.UnregisterHandler(new ShaimConnectionCompleteEvent.Handler(ConnectionComplete));
        _core.SignedInChanged -= core_SignedInChanged;
        _core.UnregisterHandler(new ShaimProtocolErrorEvent.Handler(ProtocolDisconnected));
        _core.AvailableStatusChanged -= core_AvailableStatusChanged;
      }
      if (_timer != null)
      {
        _timer.Stop();
        _timer.Dispose();
      }
    }

    #endregion

    public FunctionalityPluginPriority Placement
    {
      get { return FunctionalityPluginPriority.Normal; }
    }

    public bool IsInactive
    {
      get { return !_attached; }
    }

    private void CoreEvents(object sender, InternalEventArgs e)
    {
      /* The SystemIdle event is triggered when we've reached the idle duration. Then:
       * 
       * 1) Set idle status for idleable protocols
       * 
       * 2) Set away-on-idle status
       */
      if (e.EventName == "SystemIdle")
      {
        // Set idle on protocols that support idling
        foreach (ShaimProtocolInfo info in _core.ActiveAccount.Protocols)
        {
          IIdleTimePlugin iplugin = info.Plugin as IIdleTimePlugin;

          if (iplugin != null)
          {
            // Every idle-capable protocol gets the same minute count raised by timer_Elapsed.
            int idlemins = (int) e.Parameters[0];
            iplugin.SetIdleTime(ref idlemins);
          }
        }

        // Set away status
        if (!_setstatus && _core.ActiveAccount != null && _core.ActiveAccount.ActiveMessage == null)
        {
          foreach (ShaimStatusMessage msg in _core.ActiveAccount.StatusMessages)
          {
            if (msg.Extra.Contains("AwayOnIdle"))
            {
              _core.ActiveAccount.ActiveMessage = msg;
              _setstatus = true;
              break;
            }
          }
        }
      }
      /* The SystemNotIdle event is triggered when we've returned from idle
       * time. Then:
       * 
       * 1) We unset the idle status on idle-able protocols
       * 
       * 2) We set the global status back to available only if *plugin* set it
       * to away. */
      else if (e.EventName == "SystemNotIdle")
      {
        // Unset idle on protocols that support idling
        foreach (ShaimProtocolInfo info in _core.ActiveAccount.Protocols)
        {
          IIdleTimePlugin iplugin = info.Plugin as IIdleTimePlugin;

          if (iplugin != null)
          {
            int idlemins = 0;
            iplugin.SetIdleTime(ref idlemins);
          }
        }

        // Unset away status
        if (_setstatus)
        {
          _setstatus = false;

          if (_core.ActiveAccount != null)
          {
            _core.ActiveAccount.ActiveMessage = null;
          }
        }
      }
    }
  }

  /// <summary>
  /// Must match the Win32 layout: two 32-bit fields, with cbSize set to the struct size before the
  /// call. dwTime is the tick count in milliseconds at the last input.
  /// </summary>
  internal struct LASTINPUTINFO
  {
    public uint cbSize;

    public uint dwTime;
  }
}
