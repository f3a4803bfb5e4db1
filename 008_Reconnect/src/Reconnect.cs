/*
 * Watches protocol connection failures and errors, keeps each failing protocol plugin once with
 * its latest error, and runs an automatic retry cycle shown in a ProtocolErrorWindow. Protocol
 * events update a locked list, and UI work goes through the WPF dispatcher, which opens the window
 * on the first error, refreshes it on later changes and closes it when the list empties. A
 * one-second timer alternates between a Sleeping countdown that ends by reconnecting failed
 * plugins and a Reconnecting countdown that ends by signing out plugins still not connected.
 * Closing the window stops the timer and forgets all entries.
 */
namespace Reconnect
{
    using System;
    using System.Collections.Generic;
    using System.Resources;
    using System.Timers;
    using System.Windows;
    using System.Windows.Threading;
    using Timer = System.Timers.Timer;
    using renvevio.shaim;
    using DefaultUI;

    public sealed class ReconnectPlugin : IFunctionalityPlugin
    {
        ICore _core;
        bool _active;
        /// <summary>
        /// One entry per plugin, guarded by locking the list itself; an entry is removed when its
        /// plugin completes a connection.
        /// </summary>
        List<SigninError> ReconProtos = new List<SigninError>();
        private delegate void AnonInvoker();
        /// <summary>
        /// Ticks every second and keeps repeating until stopped, raising Elapsed on a pool thread
        /// rather than the UI thread.
        /// </summary>
        readonly Timer _recontimer = new Timer(1000);
        ProtocolErrorWindow _window;
        private enum ReconModes { Disabled, Sleeping, Reconnecting }

        readonly ResourceManager stringTable;
        int _retries;
        /// <summary>
        /// Seconds left in the current countdown, lowered by one at the end of each tick.
        /// </summary>
        private int _interval;
        int _maxretries = 30;
        int _timebetretries = 30;
        ReconModes _reconmode;

        public ReconnectPlugin(ICore core)
        {
            stringTable = new ResourceManager("Reconnect.ReconnectStrings", GetType().Assembly);

            _core = core;

            _core.PreferencesUpdated += ReadPreferences;
            // Calls the handler directly with the Reconnect category so the saved values replace
            // the 30/30 field defaults before any preferences event arrives.
            ReadPreferences(this, new PreferencesUpdatedEventArgs("Reconnect", ""));
        }

        public void Activate()
        {
            // Prevents the handlers and the Elapsed subscription from being registered twice.
            if (_active) {
                return;
            }

            _core.RegisterHandler(this, new ShaimConnectionCompleteEvent.Handler(ConnectionComplete));
            _core.RegisterHandler(this, new ShaimConnectionFailedEvent.Handler(ConnectionFailed));

            _core.RegisterHandler(this, new ShaimProtocolErrorEvent.Handler(Disconnected));
            _core.RegisterHandler(this, new ShaimSignOutEvent.Handler(ProtocolSignedOut));

            // set up timers and variables
            _recontimer.Elapsed += ReconTimerElapsed;

            _active = true;
        }

        void ProtocolSignedOut(ShaimSignOutEvent evnt)
        {
            // Outside the Reconnecting mode a sign-out drops the plugin from the retry list;
            // during it the entry stays, so the next round still retries it.
            if (_reconmode != ReconModes.Reconnecting) {
                RemoveFromList(evnt.Target);
            }
        }

        void ConnectionComplete(ShaimConnectionCompleteEvent evnt)
        {
            RemoveFromList(evnt.Plugin);
            // Snapshot taken here, off the UI thread, so the dispatched delegate never touches the
            // shared list.
            var protos = CopyOfReconList();

            var invoker = new AnonInvoker(delegate {
                if (_window != null) {
                    // Once the last failing plugin has reconnected the window closes, and its
                    // Closed handler stops the timer and resets the mode.
                    if (protos.Count == 0) {
                        _window.Close();
                    }
                    else {
                        _window.FillErrorList(protos);
                    }
                }
            });

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, invoker);
        }

        void _window_Closed(object sender, EventArgs e)
        {
            // Runs on the UI thread when the window closes; the next error then starts a fresh
            // cycle with a new window and a zero retry count.
            _recontimer.Stop();
            _window = null;
            _reconmode = ReconModes.Disabled;
            lock (ReconProtos)
            {
                ReconProtos.Clear();
            }
        }

        void ConnectionFailed(ShaimConnectionFailedEvent evnt)
        {
            if (evnt.Error != ShaimProtocolError.None) {
                UpdateReconList(evnt.Plugin, evnt.Error);
            }
        }

        public void Disconnected(ShaimProtocolErrorEvent evnt)
        {
            if (evnt != null) {
                UpdateReconList(evnt.Plugin, evnt.Error);
            }
        }

        void ReadPreferences(object sender, PreferencesUpdatedEventArgs e)
        {
            if (e.Category == "Reconnect")
            {
                _maxretries = (int)_core.LoadSetting("Reconnect", "Retries", 30);
                _timebetretries = (int)_core.LoadSetting("Reconnect", "TimeBetRetries", 30);
            }
        }

        /// <summary>
        /// Linear search by plugin reference that returns the entry's position or -1; it takes no
        /// lock, so callers must already hold the list's lock.
        /// </summary>
        int PluginInList(IProtocolPlugin plugin)
        {
            var index = 0;
            foreach (var se in ReconProtos)
            {
                if (se.Plugin == plugin) {
                    return index;
                }
                index++;
            }
            return -1;
        }

        void RemoveFromList(IProtocolPlugin plugin)
        {
            lock (ReconProtos)
            {
                var index = PluginInList(plugin);
                if (index >= 0)
                {
                    ReconProtos.RemoveAt(index);
                }
            }
        }

        // The list is changed on the protocols' threads and read on the timer's and the UI's: those read a copy
        List<SigninError> CopyOfReconList()
        {
            lock (ReconProtos)
            {
                return new List<SigninError>(ReconProtos);
            }
        }

        void UpdateReconList(IProtocolPlugin plugin, ShaimProtocolError error)
        {
            lock (ReconProtos)
            {
                var index = PluginInList(plugin);
                // A plugin already listed only has its error replaced, keeping one entry per
                // plugin.
                if (index == -1)
                {
                    ReconProtos.Add(new SigninError(plugin, error));
                }
                else
                {
                    ReconProtos[index].Error = error;
                }
            }
            var protos = CopyOfReconList();

            var invoker = new AnonInvoker(delegate {
                // The first error opens the window and starts a 3-second Sleeping countdown; later
                // errors while it is open only refresh the list shown.
                if (_window == null) {
                    _interval = 3;
                    _retries = 0;
                    _reconmode = ReconModes.Sleeping;
                    _window = new ProtocolErrorWindow(_core, protos);
                    _window.Closed += _window_Closed;
                    _window.Show();
                    _window.SetCustomText(string.Format(System.Globalization.CultureInfo.CurrentUICulture, stringTable.GetString("ReconnectingIn"), _interval));
                    _recontimer.Start();
                }
                else {
                    _window.FillErrorList(protos);
                }
            });

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, invoker);
        }

        private void ReconTimerElapsed(object o, ElapsedEventArgs args)
        {
            string newtext = "";
            switch (_reconmode)
            {
                case ReconModes.Sleeping:
                    // Example: the countdown starts at 3, so ticks show 3, 2 and 1 and the fourth
                    // tick starts the reconnect round.
                    if (_interval == 0) {
                        ReconAllProtos();
                    }
                    else {
                        newtext = string.Format(System.Globalization.CultureInfo.CurrentUICulture, stringTable.GetString("ReconnectingIn"), _interval);
                    }
                    break;
                case ReconModes.Reconnecting:
                    if (_interval == 0) {
                        DisconAllProtos();
                    }
                    else {
                        newtext = string.Format(System.Globalization.CultureInfo.CurrentUICulture, stringTable.GetString("TryingToReconnect"), _interval);
                    }
                    break;
            }

            if (!string.IsNullOrEmpty(newtext)) {
                SetWindowText(newtext);
            }
            // The decrement also runs on the tick that switches mode, so a Reconnecting phase set
            // to 10 shows 10, then 9 down to 1, and ends on the tenth tick after the reconnect.
            if (_interval > 0) {
                _interval--;
            }
        }

        void ReconAllProtos()
        {
            _reconmode = ReconModes.Reconnecting;
            _interval = 10;
            var atleastone = false;
            // A limit of 0 means unlimited; otherwise, with the default 30, rounds run while
            // _retries is 0 through 30. Past the limit nothing is retried, so atleastone stays
            // false.
            if ((_retries <= _maxretries) || (_maxretries == 0)) {
                foreach (var se in CopyOfReconList())
                {
                    if (se.Error != ShaimProtocolError.None)
                    {
                        se.Plugin.ReconnectExistingSession();
                        atleastone = true;
                    }
                }
                _retries++;
            }
            // With nothing retried the cycle ends in Disabled mode; the timer keeps ticking, but
            // Disabled has no case in ReconTimerElapsed, so the ticks change no text.
            if (!atleastone) {
                SetWindowText(stringTable.GetString("CouldNotReconnect"));
                _reconmode = ReconModes.Disabled;
            }
            else {
                SetWindowText(string.Format(
                    System.Globalization.CultureInfo.CurrentUICulture, stringTable.GetString("TryingToReconnect"), 10));
                _recontimer.Start();
            }
        }

        void DisconAllProtos()
        {
            foreach (var se in CopyOfReconList())
            {
                // Plugins that connected during the Reconnecting countdown are left alone; each of
                // the rest gets a sign-out event raised through the core.
                if (!se.Plugin.IsConnected) {
                    var signOut = new ShaimSignOutEvent();
                    signOut.Target = se.Plugin;
                    _core.RaiseShaimEvent(signOut);
                }
            }

            // Example: with TimeBetRetries 30 the text shows 30s now, the same tick lowers
            // _interval to 29, and the next reconnect round starts on the 30th tick after this
            // one.
            _reconmode = ReconModes.Sleeping;
            _interval = _timebetretries;
            _recontimer.Start();
            SetWindowText("Reconnecting in " + _timebetretries + "s");
        }

        void SetWindowText(string text)
        {
            // _window is read only inside the dispatched delegate, on the UI thread, where it is
            // also set and cleared.
            var invoker = new AnonInvoker(delegate {
                if (_window != null) {
                    _window.SetCustomText(text);
                }
            }); //another anonymous method

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, invoker);
        }

        #region IPLUGIN METHODS AND PROPERTIES
        public ShaimPluginInfo PluginInfo
        {
            get { return _core.FindPluginInfoByCaller(); }
        }

        public void Dispose()
        {
            // Disposing the timer stops it, so no further ticks run.
            _recontimer.Dispose();
        }
        #endregion IPLUGIN METHODS AND PROPERTIES

        #region IFUNCTIONALITYPLUGIN PROPERTIES AND METHODS
        public FunctionalityPluginPriority Placement
        {
            get { return FunctionalityPluginPriority.Normal; }
        }

        public bool IsInactive
        {
            get { return !_active; }
        }
        #endregion IFUNCTIONALITYPLUGIN PROPERTIES AND METHODS
    }
}
