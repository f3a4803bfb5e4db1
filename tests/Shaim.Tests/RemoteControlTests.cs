/*
 * Tests the RemoteControl functionality plug-in by calling a started core over net.tcp as a client
 * would. The constructor writes a Prefs.xml that loads RemoteControl at startup on a port of its
 * own, starts the core, opens a duplex channel with this instance as the callback object and
 * registers for callbacks. Callbacks are recorded as strings that tests count. Faults are read
 * with Reply, which sends a raw SOAP message on a separate channel. The MSN fixture gives the
 * sign-in tests a server to reach.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

using RemoteControl;
using renvevio.shaim;
using Xunit;

namespace Shaim.Tests
{
  /// <summary>Drives a started core through its RemoteControl service as a caller does: a duplex net.tcp client on loopback.</summary>
  public class RemoteControlTests : IClassFixture<MsnServerFixture>, IRemoteControlServiceCallback, IDisposable
  {
    /// <summary>
    /// Starts at a random even port from 20000 to 39998; each use adds 2, so each test instance and
    /// each moved service gets a port of its own.
    /// </summary>
    private static int nextPort = 20000 + new Random().Next(10000) * 2;

    private readonly string prefs;
    private readonly Core core;
    private readonly DuplexChannelFactory<IRemoteControlService> factory;
    private readonly IRemoteControlService service;
    private readonly List<string> callbacks = new List<string>();

    public RemoteControlTests(MsnServerFixture msn)
    {
      int port = nextPort += 2;
      string dir = CoreFixture.NewPrefDir();
      prefs = Path.Combine(dir, "Prefs.xml");
      // StandInUI is the UI set and RemoteControl loads at startup, listening on this test's port.
      File.WriteAllText(prefs, "<?xml version=\"1.0\" encoding=\"utf-8\"?><shaim><Core><UISet>StandInUI.dll</UISet><LoadAtStartup>RemoteControl.dll</LoadAtStartup></Core>"
        + "<RemoteControl><ServerPort>" + port + "</ServerPort></RemoteControl></shaim>");
      core = CoreFixture.Start(dir);
      factory = new DuplexChannelFactory<IRemoteControlService>(new InstanceContext(this), new NetTcpBinding(), "net.tcp://localhost:" + port + "/RemoteControl/RemoteControlService");
      service = factory.CreateChannel();
      // Registration adds this instance to the service's callback clients; without it no callbacks
      // reach the test.
      service.RegisterServiceClient();
    }

    public void Dispose()
    {
      // Abort rather than Close, so teardown does not wait on a channel whose service may already
      // be faulted.
      factory.Abort();
      core.Shutdown(null);
    }

    void IRemoteControlServiceCallback.MessageReceived(InstantMessage message)
    {
      // Callbacks arrive on WCF threads, so every append and count takes the lock on the list.
      lock (callbacks) { callbacks.Add("MessageReceived " + message.Network + " " + message.From + " -> " + message.To + ": " + message.Message); }
    }

    void IRemoteControlServiceCallback.SignedInChanged(bool isSignedIn)
    {
      lock (callbacks) { callbacks.Add("SignedInChanged " + isSignedIn); }
    }

    void IRemoteControlServiceCallback.MessageUndeliverable(InstantMessage message, RemoteControl.MessageUndeliverableReason reason)
    {
      lock (callbacks) { callbacks.Add("MessageUndeliverable " + reason); }
    }

    private int Count(string callback)
    {
      // Counts exact matches, so a test can require a callback to have happened a given number of
      // times.
      lock (callbacks) { return callbacks.Count(c => c == callback); }
    }

    /// <summary>
    /// Sends one request on a session of its own and returns the reply as text: Mono's WCF client can neither read a SOAP 1.2
    /// fault in binary XML nor hand one to a duplex proxy (the call times out), so faults are read from the wire.
    /// </summary>
    private string Reply(string operation, string arguments)
    {
      // A separate factory and session keep a fault from disturbing the shared duplex proxy.
      IChannelFactory<IDuplexSessionChannel> channels = new NetTcpBinding().BuildChannelFactory<IDuplexSessionChannel>();
      channels.Open();
      IDuplexSessionChannel channel = channels.CreateChannel(factory.Endpoint.Address);
      channel.Open();
      // The action and the body element in the shaim.framework namespace give the operation and
      // its arguments, as the proxy would send them.
      Message request = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "shaim.framework/IRemoteControlService/" + operation,
        XmlReader.Create(new StringReader("<" + operation + " xmlns=\"shaim.framework\">" + arguments + "</" + operation + ">")));
      request.Headers.MessageId = new UniqueId();
      // A MessageId and an anonymous ReplyTo let the service answer this session with a reply,
      // which may be a fault.
      request.Headers.ReplyTo = new EndpointAddress(EndpointAddress.AnonymousUri);
      request.Headers.To = factory.Endpoint.Address.Uri;
      channel.Send(request);
      // The whole reply, fault included, is returned as XML text for the tests to search.
      string reply = channel.Receive().ToString();
      channels.Abort();
      return reply;
    }

    [Fact]
    public void AccountsAreCreatedSavedAndCheckedThroughTheService()
    {
      service.CreateNewAccount("remote", "secret", false);
      Assert.Contains("<Account Name=\"remote\"", File.ReadAllText(prefs));

      // Differs from the existing account only in letter case and still faults, so account names
      // are compared without regard to case.
      string twice = Reply("CreateNewAccount", "<accountName>Remote</accountName><accountPassword>other</accountPassword><autoStart>false</autoStart>");
      Assert.Contains("<s:Fault", twice);
      Assert.Contains("<Description>An account with that name already exists.</Description>", twice);
      Assert.Contains("<ErrorCode>InvalidAccountOrPassword</ErrorCode>", twice);

      string wrong = Reply("ConnectToAccount", "<accountName>remote</accountName><accountPassword>wrong</accountPassword>");
      Assert.Contains("<Description>An account with that name and password was not found.</Description>", wrong);

      service.AddProtocolToAccount("remote", "secret", Network.Msn, "alice@shaim.test", "alicepw");
      Assert.Contains("<Protocol Username=\"alice@shaim.test\" Plugin=\"MsnLib.dll\"", File.ReadAllText(prefs));
    }

    [Fact]
    public void ConnectSendReceiveAndDisconnectOverMsn()
    {
      service.CreateNewAccount("remote", "secret", false);
      service.AddProtocolToAccount("remote", "secret", Network.Msn, "alice@shaim.test", "alicepw");
      service.AddProtocolToAccount("remote", "secret", Network.Msn, "bob@shaim.test", "bobpw");

      // the protocols' options are kept in Prefs.xml: point them at the stand-in server there, and have the core reload the file
      XmlDocument document = new XmlDocument();
      document.Load(prefs);
      foreach (XmlNode protocol in document.SelectNodes("/shaim/Core/Accounts/Account/Protocol")) {
        // Replacing InnerXml drops any settings the protocol had and leaves only Server and Port.
        protocol.InnerXml = "<Server>127.0.0.1</Server><Port>" + MsnServerFixture.Port + "</Port>";
      }
      document.Save(prefs);
      service.ReloadPreferences();

      service.ConnectToAccount("remote", "secret");
      // One SignedInChanged True is expected for each of the two protocols.
      Assert.True(MsnTests.WaitFor(() => Count("SignedInChanged True") == 2), "both protocols did not sign in");
      Assert.True(service.GetFrameworkProperty(FrameworkProperty.IsSignedIn));

      // alice writes to bob: the stand-in server passes it on, and what bob's side receives comes back as MessageReceived
      service.SendMessage(new InstantMessage { Network = Network.Msn, From = "alice@shaim.test", To = "bob@shaim.test", Message = "hello bob" });
      Assert.True(MsnTests.WaitFor(() => Count("MessageReceived Msn alice@shaim.test -> bob@shaim.test: hello bob") == 1));

      service.DisconnectAccount("remote", "secret");
      Assert.True(MsnTests.WaitFor(() => Count("SignedInChanged False") == 2));
      Assert.False(service.GetFrameworkProperty(FrameworkProperty.IsSignedIn));
    }

    [Fact]
    public void AfterTheServerPortChangesTheNewServiceCallsBackAndTheOldOneNoMore()
    {
      int port = nextPort += 2;
      // Saving the port moves the service; the test's first registration stays on the old port.
      core.SaveSetting("RemoteControl", "ServerPort", port);
      var moved = new DuplexChannelFactory<IRemoteControlService>(new InstanceContext(this), new NetTcpBinding(), "net.tcp://localhost:" + port + "/RemoteControl/RemoteControlService");
      moved.CreateChannel().RegisterServiceClient();

      // Both registrations use this instance for callbacks, so a count of exactly one shows only
      // one of the two was called back.
      core.RaiseShaimEvent(new ShaimConnectionCompleteEvent());
      Assert.True(MsnTests.WaitFor(() => Count("SignedInChanged False") == 1));
      moved.Abort();
    }

    /// <summary>A client that no longer reads: the service's callbacks to it time out.</summary>
    private sealed class TimedOutClient : IRemoteControlServiceCallback
    {
      public void MessageReceived(InstantMessage message) { throw new TimeoutException(); }
      public void SignedInChanged(bool isSignedIn) { throw new TimeoutException(); }
      public void MessageUndeliverable(InstantMessage message, RemoteControl.MessageUndeliverableReason reason) { throw new TimeoutException(); }
    }

    [Fact]
    public void AClientWhoseCallbackTimesOutIsDroppedAndTheOthersAreStillCalledBack()
    {
      object plugin = core.ListInstalledFunctionalityPlugins().Single(f => f.PluginInfo.PluginName == "RemoteControl.dll").Plugin;
      // Reads the plug-in's private serviceHost and its singleton service by reflection, to reach
      // the service's private list of callback clients.
      object instance = ((ServiceHost) typeof(Plugin).GetField("serviceHost", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin)).SingletonInstance;
      var clients = (List<IRemoteControlServiceCallback>) instance.GetType().GetField("clientCallbacks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instance);
      // Inserted first under the list's own lock, so the timed-out client is called before the
      // test's client.
      lock (clients) { clients.Insert(0, new TimedOutClient()); }

      core.RaiseShaimEvent(new ShaimConnectionCompleteEvent());
      Assert.True(MsnTests.WaitFor(() => Count("SignedInChanged False") == 1));
      // After one event the test's client has been called once and the timed-out client has been
      // removed, leaving a single entry.
      lock (clients) { Assert.Single(clients); }
    }
  }
}
