namespace RemoteControl
{
    using System;
    using System.Collections.Generic;
    using System.Resources;
    using System.ServiceModel;
    using System.Threading;
    using renvevio.shaim;

    /// <summary>
    /// Provides remote control of Shaim over the network.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal sealed class RemoteControlService : IRemoteControlService, IDisposable
    {
        /// <summary>
        /// Contains the handler to the running core plugin
        /// </summary>
        private readonly ICore shaimCore;

        /// <summary>
        /// The plugin that hosts this service.
        /// </summary>
        private readonly Plugin pluginHost;

        /// <summary>
        /// Contains the registered client callbacks.
        /// </summary>
        private readonly List<IRemoteControlServiceCallback> clientCallbacks = new List<IRemoteControlServiceCallback>();

        /// <summary>
        /// String table for error messages to accommodate localizations.
        /// </summary>
        private readonly static ResourceManager stringTable = new ResourceManager("RemoteControl.RemoteControlStrings", typeof(RemoteControlService).Assembly);

        /// <summary>
        /// Used to cache sent messages for a while to match them up
        /// with a possible undeliverable event.
        /// </summary>
        private readonly Dictionary<Guid, InstantMessage> sentMessageCache = new Dictionary<Guid, InstantMessage>();

        /// <summary>
        /// Periodic timer to clean out old undeliverable sent events.
        /// </summary>
        private readonly Timer clearCacheTimer;

        /// <summary>
        /// Initializes a new instance of the RemoteControlService class.
        /// </summary>
        /// <param name="shaimCore">The core Shaim plugin.</param>
        /// <param name="pluginHost">The plugin parent.</param>
        public RemoteControlService(ICore shaimCore, Plugin pluginHost)
        {
            this.shaimCore = shaimCore;
            this.pluginHost = pluginHost;
            // Handlers are registered under the hosting plugin; Dispose must unregister all three
            // or the core keeps calling a stopped service.
            this.shaimCore.RegisterHandler(
                pluginHost,
                new ShaimMessageReceivedEvent.Handler(this.IncomingMessage));
            this.shaimCore.RegisterHandler(
                pluginHost,
                new ShaimMessageUndeliverableEvent.Handler(this.MessageUndeliverable));
            this.shaimCore.SignedInChanged += this.shaimCore_SignedInChanged;

            // First sweep after 30 s, then every 30 s, on a thread-pool thread; that is why every
            // access to sentMessageCache takes its lock.
            this.clearCacheTimer = new Timer(this.ClearMessageCache, null, 30000, 30000);
        }

        #region IRemoteControlService Members

        /// <summary>
        /// Registers a remote control client to receive callbacks.
        /// </summary>
        public void RegisterServiceClient()
        {
            // The core raises events on its own threads while service calls arrive, so the
            // callback list is always touched under this lock.
            lock (this.clientCallbacks)
            {
                // The channel belongs to the calling session; the Contains check makes a repeated
                // registration deliver each event only once.
                IRemoteControlServiceCallback callback = OperationContext.Current.GetCallbackChannel<IRemoteControlServiceCallback>();
                if (callback != null && !this.clientCallbacks.Contains(callback))
                {
                    this.clientCallbacks.Add(callback);
                }
            }
        }

        /// <summary>
        /// Unregisters a remote control client.
        /// </summary>
        public void UnregisterServiceClient()
        {
            lock (this.clientCallbacks)
            {
                IRemoteControlServiceCallback callback = OperationContext.Current.GetCallbackChannel<IRemoteControlServiceCallback>();
                // Unregistering a client that never registered does nothing.
                if (callback != null && this.clientCallbacks.Contains(callback))
                {
                    this.clientCallbacks.Remove(callback);
                }
            }
        }

        /// <summary>
        /// Creates a new shaim account.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="accountPassword">The account password.</param>
        /// <param name="autoStart">Whether to autostart when Shaim goes live.</param>
        public void CreateNewAccount(string accountName, string accountPassword, bool autoStart)
        {
            ShaimAccount account = null;
            // Account names compare case-insensitively, so "Bob" and "bob" count as the same
            // account.
            foreach (ShaimAccount existingAccount in this.shaimCore.GetAccountList())
            {
                if (existingAccount.Name.Equals(accountName, StringComparison.InvariantCultureIgnoreCase))
                {
                    account = existingAccount;
                    break;
                }
            }

            if (account != null)
            {
                // A duplicate name reports InvalidAccountOrPassword; there is no dedicated error
                // code for it.
                throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.InvalidAccountOrPassword, string.Format(stringTable.GetString("AccountAlreadyExists"), accountName)));
            }

            account = new ShaimAccount(accountName, accountPassword, autoStart);
            this.shaimCore.SaveAccount(account, accountPassword);
        }

        /// <summary>
        /// Changes the password for an existing account.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="oldPassword">The old password.</param>
        /// <param name="newPassword">The new password.</param>
        public void UpdateAccountPassword(string accountName, string oldPassword, string newPassword)
        {
            // The old password is verified here before the core is asked to change it.
            ShaimAccount account = this.CheckIsValidAccount(accountName, oldPassword);

            this.shaimCore.ChangeAccountPassword(account, oldPassword, newPassword);
        }

        /// <summary>
        /// Changes the auto start for an account.
        /// </summary>
        /// <param name="accountName">Name of account.</param>
        /// <param name="accountPassword">Account password.</param>
        /// <param name="isAutoStart">True if autostart on load.</param>
        public void UpdateAccountAutostart(string accountName, string accountPassword, bool isAutoStart)
        {
            ShaimAccount account = this.CheckIsValidAccount(accountName, accountPassword);

            // Nothing is written when the flag already has the requested value.
            if (account.IsAutoStart != isAutoStart)
            {
                account.IsAutoStart = isAutoStart;
                // The unchanged password goes in as both old and new; this call is the only step
                // here that hands the changed account back to the core.
                this.shaimCore.ChangeAccountPassword(account, accountPassword, accountPassword);
            }
        }

        /// <summary>
        /// Adds a user credential record for the account.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="accountPassword">The account password.</param>
        /// <param name="protocolNetwork">The network for which to store the credentials.</param>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        public void AddProtocolToAccount(string accountName, string accountPassword, Network protocolNetwork, string username, string password)
        {
            ShaimAccount account = this.CheckIsValidAccount(accountName, accountPassword);
            // Network.Unknown maps to an empty name, so the lookup below expects no match for it.
            string pluginName = PluginNameFromNetwork(protocolNetwork);

            ShaimProtocolPluginInfo protocolPlugin = null;
            foreach (ShaimProtocolPluginInfo plugin in this.shaimCore.ListInstalledProtocolPlugins())
            {
                if (plugin.PluginName.Equals(pluginName, StringComparison.InvariantCultureIgnoreCase))
                {
                    protocolPlugin = plugin;
                    break;
                }
            }

            if (protocolPlugin == null)
            {
                // A missing protocol plugin reuses the NoNetworkUsernameMatch code.
                throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.NoNetworkUsernameMatch, string.Format(stringTable.GetString("ProtocolPluginNotFound"), protocolNetwork)));
            }

            ShaimProtocolInfo protocolInfo = new ShaimProtocolInfo(account, username, protocolPlugin);
            // The record's password is set before the record joins account.Protocols and before
            // the account is saved.
            this.shaimCore.ChangeProtocolPassword(protocolInfo, accountPassword, string.Empty, password);
            account.Protocols.Add(protocolInfo);
            this.shaimCore.SaveAccount(account, accountPassword);
        }

        /// <summary>
        /// Signs in an account.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="accountPassword">The account password.</param>
        public void ConnectToAccount(string accountName, string accountPassword)
        {
            ShaimAccount account = null;
            foreach (ShaimAccount existingAccount in this.shaimCore.GetAccountList())
            {
                if (existingAccount.Name.Equals(accountName, StringComparison.InvariantCultureIgnoreCase))
                {
                    account = existingAccount;
                    break;
                }
            }

            if (account == null)
            {
                throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.InvalidAccountOrPassword, string.Format(stringTable.GetString("AccountNotFound"), accountName)));
            }

            // When the account is already the active one, the call returns without signing in
            // again.
            if (this.shaimCore.ActiveAccount != account)
            {
                try
                {
                    // Only a bad password becomes a FrameworkError fault; any other exception from
                    // SignIn propagates as is.
                    this.shaimCore.SignIn(account, accountPassword);
                }
                catch (BadPasswordException)
                {
                    throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.InvalidAccountOrPassword, stringTable.GetString("BadAccountPassword")));
                }
            }
        }

        /// <summary>
        /// Signs out of the account and all protocols.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="accountPassword">The account password.</param>
        public void DisconnectAccount(string accountName, string accountPassword)
        {
            // The named account must be the active one and the password must match, otherwise this
            // faults and nothing is signed out.
            this.CheckIsActiveAccount(accountName, accountPassword);
            this.shaimCore.SignOutAll();
        }

        /// <summary>
        /// Reloads remote control preferences.
        /// </summary>
        public void ReloadPreferences()
        {
            ICoreController coreControl = this.shaimCore as ICoreController;
            coreControl.ReloadPreferenceFile();
        }

        /// <summary>
        /// Returns this framework's representation of some properties.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <returns>True if the property is set.</returns>
        public bool GetFrameworkProperty(FrameworkProperty property)
        {
            // Any property without a case below reads as false.
            bool isSignedIn = false;

            switch (property)
            {
                case FrameworkProperty.IsSignedIn:
                    isSignedIn = this.shaimCore.IsSignedIn;
                    break;
            }

            return isSignedIn;
        }

        /// <summary>
        /// Sets the active account's user information.
        /// </summary>
        /// <param name="userInfo">The user information.</param>
        public void SetUserInfo(string userInfo)
        {
            if (this.shaimCore.ActiveAccount == null)
            {
                throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.NotSignedIn, stringTable.GetString("NotSignedIn")));
            }

            // The account keeps the text even when none of its protocol plugins implements
            // IUserInfoPlugin.
            this.shaimCore.ActiveAccount.UserInfo = userInfo;

            foreach (ShaimProtocolInfo protocol in this.shaimCore.ActiveAccount.Protocols)
            {
                IUserInfoPlugin userInfoPlugin = protocol.Plugin as IUserInfoPlugin;
                if (userInfoPlugin != null)
                {
                    userInfoPlugin.SetUserInfo(userInfo);
                }
            }
        }

        /// <summary>
        /// Send an instant message.
        /// </summary>
        /// <param name="message">The InstantMessage.</param>
        public void SendMessage(InstantMessage message)
        {
            if (this.shaimCore.ActiveAccount == null)
            {
                throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.NotSignedIn, stringTable.GetString("NotSignedIn")));
            }

            IProtocolPlugin plugin = null;

            // Both sides are lowercased, so plugin file names match regardless of case.
            string pluginName = PluginNameFromNetwork(message.Network).ToLowerInvariant();
            foreach (ShaimProtocolInfo protocol in this.shaimCore.ActiveAccount.Protocols)
            {
                if (protocol.PluginInfo.PluginName.ToLowerInvariant() == pluginName)
                {
                    // Both names pass through the plugin's own formatter before the
                    // case-insensitive compare; the first protocol whose username matches
                    // message.From is used.
                    string protocolUsername = protocol.Plugin.UsernameFormatter(protocol.Username);
                    string protocolMessageSender = protocol.Plugin.UsernameFormatter(message.From);

                    if (protocolUsername.Equals(protocolMessageSender, StringComparison.InvariantCultureIgnoreCase))
                    {
                        plugin = protocol.Plugin;
                        break;
                    }
                }
            }

            if (plugin == null)
            {
                // {0} receives the network and {1} the sender, as the resource string expects.
                throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.NoNetworkUsernameMatch, string.Format(stringTable.GetString("NoNetworkUsernameMatch"), message.Network, message.From)));
            }

            // create the new outgoing msg
            string destinationScreenname = plugin.UsernameFormatter(message.To);

            ShaimMessageSentEvent msgSentEvent = new ShaimMessageSentEvent();
            lock (this.sentMessageCache)
            {
                // Cached under the event's UniqueId before the event is raised, so a failure
                // reported against that id, even during RaiseShaimEvent, can find the message.
                this.sentMessageCache[msgSentEvent.UniqueId] = message;
            }

            // Only the first contact returned for the formatted screen name receives the message.
            msgSentEvent.Contact = this.shaimCore.ContactList.GetFullContacts(plugin, destinationScreenname)[0];
            msgSentEvent.Message = message.Message;
            this.shaimCore.RaiseShaimEvent(msgSentEvent);
        }

        #endregion

        /// <summary>
        /// Handler for incoming protocol network events.
        /// </summary>
        /// <param name="evnt">The message received event.</param>
        private void IncomingMessage(ShaimMessageReceivedEvent evnt)
        {
            // Messages with any other flags are not forwarded to clients.
            if (evnt.Flags == MessageFlags.Normal || evnt.Flags == MessageFlags.AutoReply)
            {
                InstantMessage message = new InstantMessage();
                // For an incoming message, To is the local protocol username and From is the
                // remote contact, mirroring SendMessage.
                message.To = evnt.Contact.Protocol.Username;
                message.From = evnt.Contact.Name;
                // A plugin with an unrecognised file name yields Network.Unknown.
                message.Network = NetworkFromPluginName(evnt.Contact.Protocol);
                message.Message = evnt.Message;

                this.OnMessageReceived(message);
            }
        }

        /// <summary>
        /// Handler for message delivery failures.
        /// </summary>
        /// <param name="evnt">The message undeliverable event.</param>
        private void MessageUndeliverable(ShaimMessageUndeliverableEvent evnt)
        {
            lock (this.sentMessageCache)
            {
                // Ids not in the cache, whether swept after 30 to 60 s or not sent through this
                // service, are ignored.
                if (this.sentMessageCache.ContainsKey(evnt.TriggeringEventId))
                {
                    InstantMessage message = this.sentMessageCache[evnt.TriggeringEventId];
                    // Removing the entry means a second failure report for the same id is not
                    // forwarded again.
                    this.sentMessageCache.Remove(evnt.TriggeringEventId);

                    // The core's enum is fully qualified because this namespace has its own type
                    // of the same name; core values outside the three cases become Unknown.
                    MessageUndeliverableReason reason = MessageUndeliverableReason.Unknown;
                    switch (evnt.Reason)
                    {
                        case renvevio.shaim.MessageUndeliverableReason.CannotSendMessage:
                            reason = MessageUndeliverableReason.CantSendMessage;
                            break;
                        case renvevio.shaim.MessageUndeliverableReason.ContactOffline:
                            reason = MessageUndeliverableReason.ContactOffline;
                            break;
                        case renvevio.shaim.MessageUndeliverableReason.ContactUnrecognized:
                            reason = MessageUndeliverableReason.ContactUnrecognized;
                            break;
                    }

                    this.OnMessageUndeliverable(message, reason);
                }
            }
        }

        /// <summary>
        /// Event handler for changes in signed in status.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Event data.</param>
        private void shaimCore_SignedInChanged(object sender, EventArgs e)
        {
            // The current IsSignedIn is read from the core rather than from the event data.
            this.OnSignedInChanged(this.shaimCore.IsSignedIn);
        }

        #region Remoting callbacks

        /// <summary>
        /// Fires an incoming message to the remote clients' callbacks.
        /// </summary>
        /// <param name="message">An InstantMessage.</param>
        private void OnMessageReceived(InstantMessage message)
        {
            lock (this.clientCallbacks)
            {
                // Failed clients are collected and removed after the loop because List.ForEach
                // does not allow the list to change while it runs.
                List<IRemoteControlServiceCallback> clearList = new List<IRemoteControlServiceCallback>();
                this.clientCallbacks.ForEach(
                    delegate(IRemoteControlServiceCallback callback)
                        {
                            try
                            {
                                callback.MessageReceived(message);
                            }
                            catch (CommunicationException)
                            {
                                clearList.Add(callback);
                            }
                            catch (TimeoutException)
                            {
                                clearList.Add(callback);
                            }
                        });

                foreach (IRemoteControlServiceCallback callback in clearList)
                {
                    this.clientCallbacks.Remove(callback);
                }

                clearList.Clear();
            }
        }

        /// <summary>
        /// Informs remote clients of a change in signed in status.
        /// </summary>
        /// <param name="isSignedIn">True if signed in.</param>
        private void OnSignedInChanged(bool isSignedIn)
        {
            // Same delivery and pruning rules as OnMessageReceived.
            lock (this.clientCallbacks)
            {
                List<IRemoteControlServiceCallback> clearList = new List<IRemoteControlServiceCallback>();
                this.clientCallbacks.ForEach(
                    delegate(IRemoteControlServiceCallback callback)
                    {
                        try
                        {
                            callback.SignedInChanged(isSignedIn);
                        }
                        catch (CommunicationException)
                        {
                            clearList.Add(callback);
                        }
                        catch (TimeoutException)
                        {
                            clearList.Add(callback);
                        }
                    });

                foreach (IRemoteControlServiceCallback callback in clearList)
                {
                    this.clientCallbacks.Remove(callback);
                }

                clearList.Clear();
            }
        }

        /// <summary>
        /// Fires an undeliverable message event to the remote clients' callbacks.
        /// </summary>
        /// <param name="message">An InstantMessage.</param>
        /// <param name="reason">A MessageUndeliverableReason.</param>
        private void OnMessageUndeliverable(InstantMessage message, MessageUndeliverableReason reason)
        {
            // Same delivery and pruning rules as OnMessageReceived.
            lock (this.clientCallbacks)
            {
                List<IRemoteControlServiceCallback> clearList = new List<IRemoteControlServiceCallback>();
                this.clientCallbacks.ForEach(
                    delegate(IRemoteControlServiceCallback callback)
                        {
                            try
                            {
                                callback.MessageUndeliverable(message, reason);
                            }
                            catch (CommunicationException)
                            {
                                clearList.Add(callback);
                            }
                            catch (TimeoutException)
                            {
                                clearList.Add(callback);
                            }
                        });

                foreach (IRemoteControlServiceCallback callback in clearList)
                {
                    this.clientCallbacks.Remove(callback);
                }

                clearList.Clear();
            }
        }

        #endregion

        /// <summary>
        /// Convert from Network enums to plugin filenames.
        /// </summary>
        /// <param name="network">The network for which to find the plugin.</param>
        /// <returns>The filename of the network's plugin.</returns>
        private static string PluginNameFromNetwork(Network network)
        {
            switch (network)
            {
                case Network.AimIcq:
                    return "OscarLib.dll";
                case Network.Msn:
                    return "MsnLib.dll";
                // Network.Unknown and any undeclared value give an empty string.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Convert from plugin filenames to Network enums.
        /// </summary>
        /// <param name="plugin">The protocol plugin.</param>
        /// <returns>The network served by the plugin.</returns>
        private static Network NetworkFromPluginName(IProtocolPlugin plugin)
        {
            // Compared lowercased, so the file name's case does not matter.
            switch (plugin.PluginInfo.PluginName.ToLowerInvariant())
            {
                case "oscarlib.dll":
                    return Network.AimIcq;
                case "msnlib.dll":
                    return Network.Msn;
            }

            return Network.Unknown;
        }

        /// <summary>
        /// Removes stale messages from the cache.
        /// </summary>
        /// <param name="state">Unused.</param>
        private void ClearMessageCache(object state)
        {
            lock (this.sentMessageCache)
            {
                List<Guid> removeList = new List<Guid>();
                // With the 30 s timer, an entry lives between 30 and 60 s; one cached at t=31 s is
                // 29 s old at the t=60 s sweep and is kept, then 59 s old at t=90 s and is
                // removed.
                DateTime now = DateTime.Now;
                foreach (KeyValuePair<Guid, InstantMessage> messageKvp in this.sentMessageCache)
                {
                    // Strictly older than 30 s; an entry exactly 30 s old survives this sweep.
                    if (messageKvp.Value.Timestamp.AddSeconds(30) < now)
                    {
                        removeList.Add(messageKvp.Key);
                    }
                }

                // Keys are removed in a second pass because a Dictionary cannot change while it is
                // being enumerated.
                foreach (Guid guid in removeList)
                {
                    this.sentMessageCache.Remove(guid);
                }
            }
        }

        /// <summary>
        /// Checks whether a valid account is connected, and throws an exception if not.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="accountPassword">The account password.</param>
        private void CheckIsActiveAccount(string accountName, string accountPassword)
        {
            // Checked in order: no active account, a different active account, then a bad
            // password; each gives its own message.
            if (this.shaimCore.ActiveAccount == null)
            {
                throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.NotSignedIn, stringTable.GetString("NotSignedIn")));
            }
            else if (!shaimCore.ActiveAccount.Name.Equals(accountName, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.InvalidAccountOrPassword, string.Format(stringTable.GetString("AccountNotConnected"), accountName)));
            }
            else if (!this.shaimCore.IsAccountPasswordValid(this.shaimCore.ActiveAccount, accountPassword))
            {
                throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.InvalidAccountOrPassword, stringTable.GetString("BadAccountPassword")));
            }
        }

        /// <summary>
        /// Checks whether a valid account exists, and throws an exception if not.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="accountPassword">The account password.</param>
        private ShaimAccount CheckIsValidAccount(string accountName, string accountPassword)
        {
            ShaimAccount account = null;
            // Same case-insensitive lookup as CreateNewAccount and ConnectToAccount.
            foreach (ShaimAccount existingAccount in this.shaimCore.GetAccountList())
            {
                if (existingAccount.Name.Equals(accountName, StringComparison.InvariantCultureIgnoreCase))
                {
                    account = existingAccount;
                    break;
                }
            }

            if (account == null)
            {
                throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.InvalidAccountOrPassword, string.Format(stringTable.GetString("AccountNotFound"), accountName)));
            }
            else if (!shaimCore.IsAccountPasswordValid(account, accountPassword))
            {
                throw new FaultException<FrameworkError>(new FrameworkError(FrameworkErrorCode.InvalidAccountOrPassword, stringTable.GetString("BadAccountPassword")));
            }

            return account;
        }

        #region IDisposable Members

        /// <summary>
        /// Performs cleanup.
        /// </summary>
        public void Dispose()
        {
            // Fresh delegates over the same target and method compare equal to the ones registered
            // in the constructor.
            this.shaimCore.UnregisterHandler(
                new ShaimMessageReceivedEvent.Handler(this.IncomingMessage));
            this.shaimCore.UnregisterHandler(
                new ShaimMessageUndeliverableEvent.Handler(this.MessageUndeliverable));
            this.shaimCore.SignedInChanged -= this.shaimCore_SignedInChanged;
            // Stops further cache sweeps; a sweep already running may still finish.
            this.clearCacheTimer.Dispose();
        }

        #endregion
    }
}
