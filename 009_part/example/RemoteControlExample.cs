namespace RemoteControl.Example
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using System.Threading;
    using System.Xml;

    /// <summary>
    /// Example caller: drives a running Shaim through the RemoteControl service and prints the callbacks it receives.
    /// Usage: RemoteControlExample.exe prefsDir msnServer msnUser msnPassword to message [port]  (prefsDir: that Shaim's fresh preferences folder)
    /// </summary>
    internal sealed class Program : IRemoteControlServiceCallback
    {
        /// <summary>
        /// Set when the service reports that Shaim is signed in.
        /// </summary>
        private readonly ManualResetEvent signedIn = new ManualResetEvent(false);

        public void MessageReceived(InstantMessage message)
        {
            Console.WriteLine("MessageReceived: {0} -> {1} ({2}): {3}", message.From, message.To, message.Network, message.Message);
        }

        public void SignedInChanged(bool isSignedIn)
        {
            Console.WriteLine("SignedInChanged: {0}", isSignedIn);
            if (isSignedIn)
            {
                this.signedIn.Set();
            }
        }

        public void MessageUndeliverable(InstantMessage message, MessageUndeliverableReason reason)
        {
            Console.WriteLine("MessageUndeliverable: to {0}: {1}", message.To, reason);
        }

        private static void Main(string[] args)
        {
            // Name and password of the Shaim account created here, apart from the MSN sign-in
            // given in args[2] and args[3].
            const string Account = "Example", Password = "example";
            Program callbacks = new Program();
            // Must match the port the running RemoteControl plugin listens on.
            string port = args.Length > 6 ? args[6] : Plugin.DEFAULT_PORT_NUM.ToString();
            // The service calls the IRemoteControlServiceCallback methods of callbacks through
            // this InstanceContext.
            DuplexChannelFactory<IRemoteControlService> factory = new DuplexChannelFactory<IRemoteControlService>(
                new InstanceContext(callbacks), new NetTcpBinding(), "net.tcp://localhost:" + port + "/RemoteControl/RemoteControlService");
            IRemoteControlService service = factory.CreateChannel();

            // The wait below depends on SignedInChanged, so registration comes before connecting.
            service.RegisterServiceClient();
            service.CreateNewAccount(Account, Password, false);
            service.AddProtocolToAccount(Account, Password, Network.Msn, args[2], args[3]);

            // the protocol's options (here its server) are kept in Prefs.xml: set it there and have Shaim reload the file
            string prefsFile = Path.Combine(args[0], "Prefs.xml");
            XmlDocument prefs = new XmlDocument();
            prefs.Load(prefsFile);
            // The file needs an Account element with this name and a Protocol child; otherwise
            // SelectSingleNode gives null and this throws. The Server element replaces everything
            // else inside Protocol.
            prefs.SelectSingleNode("/shaim/Core/Accounts/Account[@Name='" + Account + "']/Protocol").InnerXml = "<Server>" + args[1] + "</Server>";
            prefs.Save(prefsFile);
            // Must come after the save and before connecting, or the server set above goes unused.
            service.ReloadPreferences();

            service.ConnectToAccount(Account, Password);
            try
            {
                // Waits at most 30 seconds. The early return still passes through the finally
                // block.
                if (!callbacks.signedIn.WaitOne(30000))
                {
                    Console.WriteLine("Not signed in.");
                    return;
                }

                service.SendMessage(new InstantMessage { Network = Network.Msn, From = args[2], To = args[4], Message = args[5] });
                Console.WriteLine("Sent; printing callbacks for 10 seconds...");
                // Keeps the process alive so that callbacks arriving meanwhile get printed.
                Thread.Sleep(10000);
            }
            finally
            {
                service.DisconnectAccount(Account, Password);
                service.UnregisterServiceClient();
                factory.Close();
            }
        }
    }
}
