/*
 * ProsodyFixture starts a real prosody server once for the test class on a free loopback port, and
 * JabberTests signs JabberLib protocol plug-ins into it through a core, queuing the
 * connection-complete, connection-failed and message-received events that reach the UI set. Tests
 * poll that queue or the contact list with WaitFor, since the plug-ins work on their own threads.
 * Where the plug-in exposes nothing public, tests reach JabberLib's session, connection and events
 * by reflection through Property, Field, Connection, Watch and Send. One test stands in for the
 * server with a TcpListener to force a connection reset.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Threading;
using System.Xml;

using renvevio.shaim;
using Xunit;

namespace Shaim.Tests
{
  /// <summary>Starts prosody with 004_JabberLib/prosody/start-prosody.sh on a free port of 127.0.0.1 with the users
  /// alice (dave's subscription request waiting), bob and carol, all on each other's rosters.</summary>
  public class ProsodyFixture : IDisposable
  {
    public readonly int Port;
    private readonly string dir = Path.Combine(Path.GetTempPath(), "shaim-prosody-" + Guid.NewGuid().ToString("N"));

    public ProsodyFixture()
    {
      // Binding port 0 lets the system pick a free port; the listener is stopped at once so
      // prosody can bind that port itself.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      Port = ((IPEndPoint) listener.LocalEndpoint).Port;
      listener.Stop();
      string root = AppDomain.CurrentDomain.BaseDirectory;
      // Walks up from the test output directory until it reaches the folder that contains
      // 004_JabberLib.
      while (!Directory.Exists(Path.Combine(root, "004_JabberLib"))) {
        root = Path.GetDirectoryName(root);
      }
      // Arguments are the script, the data directory, then one user:password per user; the third
      // part in alice:apw:dave gives alice the waiting request from dave. The port reaches the
      // script through PROSODY_PORT.
      ProcessStartInfo psi = new ProcessStartInfo("sh", string.Format("\"{0}\" \"{1}\" alice:apw:dave bob:bpw carol:cpw",
        Path.Combine(root, "004_JabberLib", "prosody", "start-prosody.sh"), dir)) { UseShellExecute = false };
      psi.EnvironmentVariables["PROSODY_PORT"] = Port.ToString();
      using (Process p = Process.Start(psi)) {
        // The script must exit with 0 before any test runs; the server keeps running, and Dispose
        // stops it by the pid the script leaves in dir.
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
      }
    }

    public void Dispose()
    {
      Process.Start("kill", File.ReadAllText(Path.Combine(dir, "prosody.pid")).Trim()).WaitForExit();
    }
  }

  public class JabberTests : IClassFixture<ProsodyFixture>
  {
    /// <summary>
    /// xUnit creates the class once per test, so each test gets its own core while sharing the one
    /// prosody server.
    /// </summary>
    private readonly Core core = CoreFixture.Start();
    private readonly ConcurrentQueue<ShaimEvent> events = new ConcurrentQueue<ShaimEvent>();
    private readonly int port;

    public JabberTests(ProsodyFixture prosody)
    {
      port = prosody.Port;
      // Handlers are registered under core.UISet, the way the UI receives these events.
      core.RegisterHandler(core.UISet, new ShaimConnectionCompleteEvent.Handler(e => events.Enqueue(e)));
      core.RegisterHandler(core.UISet, new ShaimConnectionFailedEvent.Handler(e => events.Enqueue(e)));
      core.RegisterHandler(core.UISet, new ShaimMessageReceivedEvent.Handler(e => events.Enqueue(e)));
    }

    /// <summary>Signs in one account holding a JabberLib protocol per "user:password".</summary>
    private IProtocolPlugin[] SignIn(params string[] users)
    {
      return SignInAt(port, users);
    }

    /// <summary>
    /// All users go into one account "test" with password "pw". Each "user:password" is split at
    /// the colon: the name becomes the protocol's user and the password is set by changing it from
    /// "". The Port prompt gets serverPort, Resource keeps its default and every other prompt is
    /// set to "localhost".
    /// </summary>
    private IProtocolPlugin[] SignInAt(int serverPort, params string[] users)
    {
      ShaimProtocolPluginInfo jabber = core.ListInstalledProtocolPlugins().Single(p => p.PluginName == "JabberLib.dll");
      ShaimAccount account = new ShaimAccount("test", "pw", false);
      foreach (string user in users) {
        ShaimProtocolInfo info = new ShaimProtocolInfo(account, user.Split(':')[0], jabber);
        core.ChangeProtocolPassword(info, "pw", "", user.Split(':')[1]);
        var settings = core.LoadDefaultProtocolSettings(jabber);
        foreach (ShaimConfigPrompt prompt in settings) {
          if (prompt.PluginOption.PreferenceKey == "Port") {
            ((ShaimConfigLongPrompt) prompt).Value = serverPort;
          } else if (prompt.PluginOption.PreferenceKey != "Resource") {
            ((ShaimConfigStringPrompt) prompt).Value = "localhost";
          }
        }
        // Settings are saved on the protocol info before it joins the account, so SaveAccount and
        // SignIn see them.
        info.SaveProtocolSettings(settings);
        account.Protocols.Add(info);
      }
      core.SaveAccount(account, "pw");
      core.SignIn(account, "pw");
      // Plug-ins come back in the order the users were given, so plugins[0] is the first user.
      return account.Protocols.Select(p => p.Plugin).ToArray();
    }

    private static void WaitFor(Func<bool> condition)
    {
      // Polls up to 100 times, 100 ms apart, about 10 s in all; the final Assert checks the
      // condition once more so a timeout fails the test.
      for (int i = 0; i < 100 && !condition(); i++) {
        Thread.Sleep(100);
      }
      Assert.True(condition());
    }

    private ContactStatus StatusOf(IProtocolPlugin plugin, string name)
    {
      // With no matching contact, FirstOrDefault yields the default ContactStatus.
      return core.ContactList.GetFullContacts(plugin, name).Select(c => c.Status).FirstOrDefault();
    }

    [Fact]
    public void SignInBringsRosterPresenceAndMessages()
    {
      IProtocolPlugin[] plugins = SignIn("alice:apw", "bob:bpw");
      IProtocolPlugin alice = plugins[0], bob = plugins[1];
      // One complete event is expected per signed-in protocol.
      WaitFor(() => events.OfType<ShaimConnectionCompleteEvent>().Count() == 2);
      // the rosters are in the contact list; bob is online, carol is not
      WaitFor(() => StatusOf(alice, "bob@localhost") == ContactStatus.Online);
      WaitFor(() => StatusOf(alice, "carol@localhost") == ContactStatus.Offline);

      // Bob sends to alice; the angle brackets and ampersand check that the text arrives exactly
      // as sent.
      core.RaiseShaimEvent(new ShaimMessageSentEvent { Contact = core.ContactList.GetFullContacts(bob, "alice@localhost")[0], Message = "hi <alice> & all" });
      WaitFor(() => events.OfType<ShaimMessageReceivedEvent>().Any());
      ShaimMessageReceivedEvent received = events.OfType<ShaimMessageReceivedEvent>().Single();
      Assert.Same(alice, received.Contact.Protocol);
      Assert.Equal("bob@localhost", received.Contact.Name);
      Assert.Equal("hi <alice> & all", received.Message);

      core.SignOutAll();
      // SignOutAll is checked immediately, so both plug-ins must be disconnected by the time it
      // returns.
      Assert.False(alice.IsConnected || bob.IsConnected);
      core.Shutdown(null);
    }

    [Fact]
    public void SignOutWithATargetSignsOutOnlyThatProtocol()
    {
      IProtocolPlugin[] plugins = SignIn("alice:apw", "bob:bpw");
      WaitFor(() => StatusOf(plugins[0], "bob@localhost") == ContactStatus.Online);

      // Only bob is signed out, at once; alice then sees bob go offline through presence while
      // staying connected.
      core.RaiseShaimEvent(new ShaimSignOutEvent { Target = plugins[1] });
      Assert.False(plugins[1].IsConnected);
      WaitFor(() => StatusOf(plugins[0], "bob@localhost") == ContactStatus.Offline);
      Assert.True(plugins[0].IsConnected);
      core.Shutdown(null);
    }

    [Fact]
    public void WrongPasswordRaisesConnectionFailed()
    {
      IProtocolPlugin carol = SignIn("carol:wrong")[0];
      WaitFor(() => events.OfType<ShaimConnectionFailedEvent>().Any());
      // Exactly one failed event is expected, and it must be InvalidPassword.
      Assert.Equal(ShaimProtocolError.InvalidPassword, events.OfType<ShaimConnectionFailedEvent>().Single().Error);
      Assert.False(carol.IsConnected);
      core.Shutdown(null);
    }

    [Fact]
    public void SubscriptionRequestReachesThePlugin()
    {
      ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
      IProtocolPlugin alice = SignIn("alice:apw")[0];
      // the plug-in takes no action on it: watch its JabberLib session's event (dave's request comes after sign-in)
      Watch(Property(Field(alice, "session"), "Presence"), "SubscriptionRequested", e => requests.Enqueue(Property(e, "From").ToString()));
      WaitFor(() => requests.Any());
      Assert.Equal("dave@localhost", requests.Single());
      core.Shutdown(null);
    }

    [Fact]
    public void TlsIsTheNewestVersionBothAllowAndSigningOutClosesTheSocket()
    {
      IProtocolPlugin carol = SignIn("carol:cpw")[0];
      WaitFor(() => carol.IsConnected);
      // The SslStream is the private baseStream of the session's connection.
      SslStream tls = (SslStream) Field(Connection(Field(carol, "session")), "baseStream");
      // Tls12 is expected here as the newest version both the client and the server allow.
      Assert.Equal(SslProtocols.Tls12, tls.SslProtocol);
      // InnerStream is a non-public property of SslStream's base type that holds the underlying
      // network stream; after sign-out it must no longer be readable.
      Stream socket = (Stream) typeof(SslStream).BaseType.GetProperty("InnerStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tls, null);
      core.RaiseShaimEvent(new ShaimSignOutEvent { Target = carol });
      Assert.False(socket.CanRead);
      core.Shutdown(null);
    }

    [Fact]
    public void ServerResettingTheConnectionRaisesConnectionFailed()
    {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      SignInAt(((IPEndPoint) listener.LocalEndpoint).Port, "bob:bpw");
      using (Socket socket = listener.AcceptSocket()) {
        // Reading once waits until the plug-in has sent its first data, so the reset comes after
        // the client has started talking.
        socket.Receive(new byte[4096]);
        socket.LingerState = new LingerOption(true, 0); // closing resets the connection
      }
      listener.Stop();
      WaitFor(() => events.OfType<ShaimConnectionFailedEvent>().Any());
      // A reset must be reported as ConnectionError, not as InvalidPassword.
      Assert.Equal(ShaimProtocolError.ConnectionError, events.OfType<ShaimConnectionFailedEvent>().Single().Error);
      core.Shutdown(null);
    }

    [Fact]
    public void AnotherClientsRosterChangesAndMessageReachThePlugin()
    {
      IProtocolPlugin alice = SignIn("alice:apw")[0];
      WaitFor(() => core.ContactList.GetFullContacts(alice, "bob@localhost").Any());
      // alice's second client: a JabberLib session of its own, with another resource
      object other = Activator.CreateInstance(alice.GetType().Assembly.GetType("renvevio.JabberLib.Session"), "localhost", "localhost", port);
      other.GetType().GetMethod("Connect", new[] { typeof(string), typeof(string), typeof(string) }).Invoke(other, new object[] { "alice", "apw", "Other" });
      WaitFor(() => (bool) Property(other, "IsConnected"));

      // A roster push sent from the other client should reach the plug-in, which lists erin with
      // the alias Erin.
      Send(other, "<iq type='set' id='add1'><query xmlns='jabber:iq:roster'><item jid='erin@localhost' name='Erin'/></query></iq>");
      WaitFor(() => core.ContactList.GetFullContacts(alice, "erin@localhost").Any(c => c.Alias == "Erin"));
      // The push must not duplicate bob, who was already listed.
      Assert.Single(core.ContactList.GetFullContacts(alice, "bob@localhost"));
      Send(other, "<iq type='set' id='rm1'><query xmlns='jabber:iq:roster'><item jid='erin@localhost' subscription='remove'/></query></iq>");
      // Removal is checked on the plug-in session's own roster, in its UngroupedItems.
      WaitFor(() => !((IEnumerable) Property(Property(Field(alice, "session"), "Roster"), "UngroupedItems")).Cast<object>().Any(i => Property(i, "JID").ToString() == "erin@localhost"));

      // a message from a Jid not on the roster, and the answer to it
      ConcurrentQueue<string> received = new ConcurrentQueue<string>();
      // The second client watches its own incoming messages to catch the reply.
      Watch(Property(other, "Messages"), "MessageReceived", e => received.Enqueue((string) Property(e, "Message")));
      // The message comes from alice's own JID on another resource, which is not on the roster,
      // and is addressed to alice's Home resource.
      Send(other, "<message to='alice@localhost/Home' type='chat'><body>from the other client</body></message>");
      WaitFor(() => events.OfType<ShaimMessageReceivedEvent>().Any());
      // The reply goes to whatever contact the received event carried.
      core.RaiseShaimEvent(new ShaimMessageSentEvent { Contact = events.OfType<ShaimMessageReceivedEvent>().First().Contact, Message = "answer" });
      WaitFor(() => received.Contains("answer"));
      // The extra session is disconnected here because the core never knew about it.
      other.GetType().GetMethod("Disconnect").Invoke(other, null);
      core.Shutdown(null);
    }

    [Fact]
    public void AfterReconnectingMessagesComeFromTheListedContact()
    {
      IProtocolPlugin[] plugins = SignIn("alice:apw", "bob:bpw");
      WaitFor(() => StatusOf(plugins[0], "bob@localhost") == ContactStatus.Online);
      // Reconnecting alice adds a third complete event after the first two.
      plugins[0].ReconnectExistingSession();
      WaitFor(() => events.OfType<ShaimConnectionCompleteEvent>().Count() == 3);
      WaitFor(() => StatusOf(plugins[0], "bob@localhost") == ContactStatus.Online);
      core.RaiseShaimEvent(new ShaimMessageSentEvent { Contact = core.ContactList.GetFullContacts(plugins[1], "alice@localhost")[0], Message = "again" });
      WaitFor(() => events.OfType<ShaimMessageReceivedEvent>().Any());
      // After reconnecting, the message must come from the very contact object already listed for
      // bob, not a new one.
      Assert.Same(core.ContactList.GetFullContacts(plugins[0], "bob@localhost").Single(), events.OfType<ShaimMessageReceivedEvent>().Single().Contact);
      core.Shutdown(null);
    }

    [Fact]
    public void JidWithoutANodeIsItsDomain()
    {
      Assembly jabberLib = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", "protocols", "JabberLib.dll"));
      // A Jid built from a domain alone prints as just that domain.
      Assert.Equal("localhost", Activator.CreateInstance(jabberLib.GetType("renvevio.JabberLib.Jid"), "localhost").ToString());
      // The core started by the field initializer is shut down even though this test never uses
      // it.
      core.Shutdown(null);
    }

    private static object Property(object o, string name)
    {
      return o.GetType().GetProperty(name).GetValue(o, null);
    }

    private static object Field(object o, string name)
    {
      // Reads a non-public instance field by name.
      return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    private static object Connection(object session)
    {
      // ServerConnection is a non-public property of the session.
      return session.GetType().GetProperty("ServerConnection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session, null);
    }

    /// <summary>Handles an event of a JabberLib object (its handlers take an object and EventArgs).</summary>
    private static void Watch(object source, string name, Action<EventArgs> handle)
    {
      EventInfo info = source.GetType().GetEvent(name);
      Action<object, EventArgs> handler = (sender, e) => handle(e);
      // The lambda's method is rebound to the event's own delegate type; this works because a
      // method taking object and EventArgs can serve any handler whose argument type derives from
      // EventArgs.
      info.AddEventHandler(source, Delegate.CreateDelegate(info.EventHandlerType, handler.Target, handler.Method));
    }

    /// <summary>Sends an element, given as XML, on a JabberLib session's connection.</summary>
    private static void Send(object session, string xml)
    {
      object connection = Connection(session);
      Type element = connection.GetType().Assembly.GetType("renvevio.JabberLib.ProtocolElements.Element");
      // The element is built by JabberLib's Element type from an XmlReader over the string, then
      // passed to SendXmppElement.
      connection.GetType().GetMethod("SendXmppElement").Invoke(connection, new[] { Activator.CreateInstance(element, XmlReader.Create(new StringReader(xml))) });
    }
  }
}
