namespace RemoteControl
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Description;

    using renvevio.shaim;

    /// <summary>
    /// Plugin that provides remote control access over TCP.
    /// </summary>
    public sealed class Plugin : IFunctionalityPlugin
    {
        /// <summary>
        /// Default port number for the service endpoint.
        /// </summary>
        public const int DEFAULT_PORT_NUM = 13782;

        /// <summary>
        /// Whether the remoting server service has been started.
        /// </summary>
        private bool hasServerStarted;

        /// <summary>
        /// The WCF service host.
        /// </summary>
        private ServiceHost serviceHost;

        /// <summary>
        /// The Core assigned to handle the messages.
        /// </summary>
        private ICore shaimCore;

        /// <summary>
        /// Port number where the plugin can be accessed.
        /// </summary>
        private int portNum = DEFAULT_PORT_NUM;

        /// <summary>
        /// Convert from uppercase network acronyms to plugin filenames.
        /// </summary>
        /// <param name="acronym">The protocol acronym.</param>
        /// <returns>The name of the protocol's assembly.</returns>
        private static string PluginNameFromAcronym(string acronym)
        {
            // Matching ignores case; any acronym other than the two listed maps to an empty
            // string.
            switch (acronym.ToUpper())
            {
                case "AIM":
                    return "OscarLib.dll";
                case "MSN":
                    return "MsnLib.dll";
            }
            return "";
        }

        /// <summary>
        /// Convert from plugin filenames to uppercase network acronyms.
        /// </summary>
        /// <param name="pluginName">The protocol plugin's filename.</param>
        /// <returns>The uppercase acronym of the protocol.</returns>
        private static string AcronymFromPluginName(string pluginName)
        {
            // Inverse of PluginNameFromAcronym for the two known files; any other file name gives
            // "UNK".
            switch (pluginName.ToUpper())
            {
                case "OSCARLIB.DLL":
                    return "AIM";
                case "MSNLIB.DLL":
                    return "MSN";
            }
            return "UNK";
        }

        /// <summary>
        /// Creates a new remote control plugin.
        /// </summary>
        /// <param name="shaimCore">Shaim Core the plugin should use.</param>
        public Plugin(ICore shaimCore)
        {
            this.shaimCore = shaimCore;
            // The unboxing cast needs the stored setting to be a boxed int; the default covers a
            // missing setting.
            this.portNum = (int)this.shaimCore.LoadSetting("RemoteControl", "ServerPort", DEFAULT_PORT_NUM);
            this.shaimCore.PreferencesUpdated += this.shaimCore_PreferencesUpdated;
        }

        /// <summary>
        /// Occurs when the Core has updated its preferences.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void shaimCore_PreferencesUpdated(object sender, PreferencesUpdatedEventArgs e)
        {
            if (e.Category == "RemoteControl")
            {
                int newPort = (int)this.shaimCore.LoadSetting("RemoteControl", "ServerPort", DEFAULT_PORT_NUM);
                // Only a changed port matters; other RemoteControl preference updates leave a
                // running host alone.
                if (newPort != portNum)
                {
                    if (hasServerStarted)
                    {
                        // The old host must close before portNum changes, because StartServer
                        // builds both endpoint addresses from portNum.
                        this.StopServer();
                        this.portNum = newPort;
                        this.StartServer();
                    }
                    else
                    {
                        // Not running yet, so the new port is only stored and Activate picks it
                        // up.
                        this.portNum = newPort;
                    }
                }
            }
        }

        #region IFunctionalityPlugin Members

        /// <summary>
        /// Whether this FunctionalityPlugin should ever be activated.
        /// </summary>
        public bool IsInactive
        {
            // True until StartServer has completed, and again after StopServer.
            get { return !hasServerStarted; }
        }

        /// <summary>
        /// Where in the FunctionalityPlugin list the plugin belongs.
        /// </summary>
        public FunctionalityPluginPriority Placement
        {
            get { return FunctionalityPluginPriority.Medium; }
        }

        /// <summary>
        /// Activates the FunctionalityPlugin.
        /// </summary>
        public void Activate()
        {
            if (!this.hasServerStarted)
            {
                this.StartServer();
            }
        }
        #endregion

        #region IPlugin Members

        /// <summary>
        /// Info about this particular plugin.
        /// </summary>
        public ShaimPluginInfo PluginInfo
        {
            get
            {
                return shaimCore.FindPluginInfoByCaller();
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Called to clean up before destruction.
        /// </summary>
        public void Dispose()
        {
            this.StopServer();
        }

        #endregion

        /// <summary>
        /// Starts the remoting server to listen for events.
        /// </summary>
        private void StartServer()
        {
            if (this.hasServerStarted)
            {
                this.StopServer();
            }

            // The host gets one ready-made service object, which WCF accepts only because
            // RemoteControlService is marked InstanceContextMode.Single.
            RemoteControlService service = new RemoteControlService(this.shaimCore, this);
            NetTcpBinding tcpBinding = new NetTcpBinding();
            Uri tcpUri = new Uri("net.tcp://localhost:" + this.portNum + "/RemoteControl/RemoteControlService");

            // create the ServiceHost
            this.serviceHost = new ServiceHost(service);

            // add a TCP endpoint
            this.serviceHost.AddServiceEndpoint(typeof(IRemoteControlService), tcpBinding, tcpUri);

            // enable metadata publishing (for clients to use SvcUtil)
            ServiceMetadataBehavior smb = this.serviceHost.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (smb == null)
            {
                smb = new ServiceMetadataBehavior();
                this.serviceHost.Description.Behaviors.Add(smb);
            }

            smb.HttpGetEnabled = true;
            // Metadata uses the next port up, 13783 by default, so both portNum and portNum + 1
            // must be free.
            smb.HttpGetUrl = new Uri("http://localhost:" + (this.portNum + 1) + "/RemoteControl/mex");

            // open the ServiceHost to start listening for messages
            this.serviceHost.Open();

            // Set only after Open returns; if Open throws, the flag stays false and the plugin
            // still reports itself inactive.
            this.hasServerStarted = true;
        }

        /// <summary>
        /// Stops the remoting server.
        /// </summary>
        private void StopServer()
        {
            // the service of a stopped host calls back no more clients and handles no more events
            if (this.serviceHost != null)
            {
                ((IDisposable)this.serviceHost.SingletonInstance).Dispose();
            }

            // Close on a faulted communication object throws, so a faulted host is aborted
            // instead.
            if (this.serviceHost != null && this.serviceHost.State == CommunicationState.Faulted)
            {
                this.serviceHost.Abort();
            }
            else if (this.serviceHost != null && this.serviceHost.State != CommunicationState.Closed)
            {
                this.serviceHost.Close();
            }

            // Cleared even when no host was ever created, so a later Activate starts a fresh one.
            this.hasServerStarted = false;
        }
    }
}
