/*
 * Tests the core's event routing, its global proxy connector and its contact list through the
 * public Core API. Recorder stands in for protocol and UI endpoints, and ProtocolLess wraps it to
 * stand in for functionality plug-ins. Every handler appends its name to the shared static Calls
 * list, so the tests read the delivery order from that list. The proxy tests use one local
 * TcpListener as the destination and another as a SOCKS5 server on a worker thread, which scripts
 * its replies byte by byte and records what the client sent. Each test starts its own Core through
 * CoreFixture and shuts it down at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using renvevio.shaim;
using Xunit;

namespace Shaim.Tests
{
  /// <summary>Test-side plug-ins that record the order they are called in.</summary>
  internal class Recorder : IProtocolPlugin, IUIPlugin
  {
    /// <summary>
    /// Static and shared by every Recorder, so each test clears it before raising an event and then
    /// compares the whole list.
    /// </summary>
    public static readonly List<string> Calls = new List<string>();
    private readonly string name;

    public Recorder(string name)
    {
      this.name = name;
    }

    public ShaimPluginInfo PluginInfo { get { return null; } }
    public void Dispose() { }
    public bool EnableLogging { get; set; }
    public void Connect(ShaimProtocolInfo info, string accountPassword) { }
    public void ReconnectExistingSession() { }
    public string Username { get { return name; } }
    public bool IsConnected { get { return false; } }
    public string UsernameFormatter(string input) { return input; }
    public int CompareTo(object obj) { return 0; }
#pragma warning disable 67
    public event EventHandler InitializationComplete;
#pragma warning restore 67
    public void Initialize() { }
    public void ShowObject(renvevio.shaim.UIElement element) { }
    public IUIDispatcher CreateDispatcher() { return null; }
    public void AddToolbarButton(ShaimToolbarButton item) { }

    public void Sent(ShaimMessageSentEvent evnt) { Calls.Add(name); }
    public void Received(ShaimMessageReceivedEvent evnt) { Calls.Add(name); }
    /// <summary>
    /// Marks the event handled after recording it; in the outgoing test this keeps the event from
    /// the protocol endpoint, while the remaining functionality handlers still run.
    /// </summary>
    public void Holder(ShaimMessageSentEvent evnt) { Calls.Add(name); evnt.Handled = true; }
  }

  /// <summary>Event routing, the global proxy, the contact list.</summary>
  public class RoutingTests
  {
    // Plug-in kinds by their place in a chain
    private static IPlugin Functionality(string name, FunctionalityPluginPriority placement)
    {
      return new ProtocolLess(name, placement);
    }

    /// <summary>
    /// A functionality plug-in with a fixed Placement that owns a Recorder, so its handlers record
    /// under the plug-in's name.
    /// </summary>
    private class ProtocolLess : IFunctionalityPlugin
    {
      private readonly Recorder recorder;

      public ProtocolLess(string name, FunctionalityPluginPriority placement)
      {
        recorder = new Recorder(name);
        Placement = placement;
      }

      public FunctionalityPluginPriority Placement { get; private set; }
      public bool IsInactive { get { return false; } }
      public void Activate() { }
      public ShaimPluginInfo PluginInfo { get { return null; } }
      public void Dispose() { }
      public Recorder Recorder { get { return recorder; } }
    }

    private static ShaimMessageSentEvent.Handler SentBy(IPlugin plugin)
    {
      // Builds a new delegate on each call; delegates with the same target and method compare
      // equal, which is why UnregisterHandler(SentBy(any)) later removes the handler registered
      // earlier.
      return ((ProtocolLess) plugin).Recorder.Sent;
    }

    [Fact]
    public void OutgoingChainsPlaceHandlersByPriorityAndEndAtTheProtocol()
    {
      Core core = CoreFixture.Start();
      Recorder.Calls.Clear();
      Recorder protocol = new Recorder("protocol");
      // The cast to IProtocolPlugin picks the endpoint role, so this recorder ends the outgoing
      // chain whatever the registration order.
      core.RegisterHandler((IProtocolPlugin) protocol, new ShaimMessageSentEvent.Handler(protocol.Sent));
      IPlugin any = Functionality("any", FunctionalityPluginPriority.Any);
      IPlugin before = Functionality("before", FunctionalityPluginPriority.FirstBeforeEndpoint);
      IPlugin before2 = Functionality("before2", FunctionalityPluginPriority.FirstBeforeEndpoint);
      IPlugin after = Functionality("after", FunctionalityPluginPriority.FirstAfterSource);
      core.RegisterHandler(before, SentBy(before));
      core.RegisterHandler(any, SentBy(any));
      core.RegisterHandler(after, SentBy(after));
      core.RegisterHandler(before2, SentBy(before2));
      core.RaiseShaimEvent(new ShaimMessageSentEvent());
      // Registration order was before, any, after, before2. FirstAfterSource runs first, then Any,
      // then the two FirstBeforeEndpoint handlers with the later-registered one ahead, and the
      // protocol runs last.
      Assert.Equal(new[] { "after", "any", "before2", "before", "protocol" }, Recorder.Calls);

      // A handler that holds the event back keeps it from the protocol until it resumes it
      Recorder.Calls.Clear();
      core.UnregisterHandler(SentBy(any));
      Recorder holder = new Recorder("holder");
      // A second FirstAfterSource handler; the expected order puts it ahead of the earlier
      // "after".
      core.RegisterHandler(Functionality("x", FunctionalityPluginPriority.FirstAfterSource), new ShaimMessageSentEvent.Handler(holder.Holder));
      ShaimMessageSentEvent evnt = new ShaimMessageSentEvent();
      core.RaiseShaimEvent(evnt);
      // Every functionality handler still ran, but "protocol" is missing because the holder set
      // Handled.
      Assert.Equal(new[] { "holder", "after", "before2", "before" }, Recorder.Calls);
      core.ResumeShaimEvent(evnt);
      Assert.Equal("protocol", Recorder.Calls.Last());
      // Once the event is resumed the protocol receives it, and the test expects Handled to be
      // cleared again.
      Assert.False(evnt.Handled);
      core.Shutdown(null);
    }

    [Fact]
    public void IncomingChainsEndAtTheUserInterface()
    {
      Core core = CoreFixture.Start();
      Recorder.Calls.Clear();
      Recorder ui = new Recorder("ui");
      // Cast to IUIPlugin so that the UI recorder, not a protocol, ends the incoming chain.
      core.RegisterHandler((IUIPlugin) ui, new ShaimMessageReceivedEvent.Handler(ui.Received));
      IPlugin any = Functionality("any", FunctionalityPluginPriority.Any);
      core.RegisterHandler(any, new ShaimMessageReceivedEvent.Handler(((ProtocolLess) any).Recorder.Received));
      IPlugin after = Functionality("after", FunctionalityPluginPriority.FirstAfterSource);
      core.RegisterHandler(after, new ShaimMessageReceivedEvent.Handler(((ProtocolLess) after).Recorder.Received));
      core.RaiseShaimEvent(new ShaimMessageReceivedEvent());
      Assert.Equal(new[] { "after", "any", "ui" }, Recorder.Calls);
      // A null handler is rejected when it is registered.
      Assert.Throws<ArgumentNullException>(() => core.RegisterHandler(any, null));
      core.Shutdown(null);
    }

    [Fact]
    public void ConnectThroughGlobalProxyGoesDirectOrThroughSocks5()
    {
      Core core = CoreFixture.Start();
      TcpListener target = new TcpListener(IPAddress.Loopback, 0);
      target.Start();
      int port = ((IPEndPoint) target.LocalEndpoint).Port;
      string result = null;
      ManualResetEvent done = new ManualResetEvent(false);
      // The callback gets the connected socket and an error text; an empty string means success.
      Action<Socket, string> callback = (socket, error) => { result = error; done.Set(); };
      // No SetProxyInfo call has been made yet, so the test expects a direct connection; the
      // listener's backlog completes it without AcceptSocket.
      core.ConnectThroughGlobalProxy("127.0.0.1", port, callback);
      Assert.True(done.WaitOne(5000));
      Assert.Equal("", result);
      // A callback of the wrong delegate type is refused with ArgumentException.
      Assert.Throws<ArgumentException>(() => core.ConnectThroughGlobalProxy("127.0.0.1", port, new Action<string>(s => { })));

      // An IPv6 address is reached too
      TcpListener target6 = new TcpListener(IPAddress.IPv6Loopback, 0);
      target6.Start();
      done.Reset();
      core.ConnectThroughGlobalProxy("::1", ((IPEndPoint) target6.LocalEndpoint).Port, callback);
      Assert.True(done.WaitOne(5000));
      Assert.Equal("", result);
      target6.Stop();

      // A SOCKS5 proxy on loopback: greeting, username/password, connect request
      TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
      proxy.Start();
      core.SetProxyInfo(ShaimProxyType.Socks5, "127.0.0.1", ((IPEndPoint) proxy.LocalEndpoint).Port, "user", "pass");
      byte[] request = null, login = null;
      Thread server = new Thread(() => {
        using (Socket s = proxy.AcceptSocket()) {
          byte[] buffer = new byte[256];
          // Reads the four-byte greeting, then answers version 5 choosing method 2,
          // username/password, so the client must log in next.
          s.Receive(buffer, 4, SocketFlags.None);
          s.Send(new byte[] { 5, 2 });
          // The login is 1+1+4+1+4 = 11 bytes: subnegotiation version 1, then length 4 and "user",
          // then length 4 and "pass".
          int n = s.Receive(buffer, 11, SocketFlags.None);
          login = buffer.Take(n).ToArray();
          // Version 1, status 0: the login is accepted.
          s.Send(new byte[] { 1, 0 });
          n = s.Receive(buffer);
          request = buffer.Take(n).ToArray();
          // A success reply with an IPv4 bound address; the sleep keeps the socket open until the
          // client has read it.
          s.Send(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 });
          Thread.Sleep(500);
        }
      });
      server.Start();
      done.Reset();
      core.ConnectThroughGlobalProxy("127.0.0.1", port, callback);
      Assert.True(done.WaitOne(5000));
      Assert.Equal("", result);
      // Version 5, command 1 (connect), reserved 0, address type 1 (IPv4), the four address bytes,
      // then the port with its high byte first.
      Assert.Equal(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte) (port >> 8), (byte) port }, request);
      Assert.Equal(new byte[] { 1, 4, (byte) 'u', (byte) 's', (byte) 'e', (byte) 'r', 4, (byte) 'p', (byte) 'a', (byte) 's', (byte) 's' }, login);
      server.Join();

      // A name this machine cannot resolve is sent to the proxy, after its length
      server = new Thread(() => {
        using (Socket s = proxy.AcceptSocket()) {
          byte[] buffer = new byte[256];
          s.Receive(buffer, 4, SocketFlags.None);
          // Method 0 means no authentication, so the client sends its connect request at once,
          // with no login step.
          s.Send(new byte[] { 5, 0 });
          request = buffer.Take(s.Receive(buffer)).ToArray();
          s.Send(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 });
          Thread.Sleep(500);
        }
      });
      server.Start();
      done.Reset();
      core.ConnectThroughGlobalProxy("far.invalid", 5222, callback);
      Assert.True(done.WaitOne(5000));
      Assert.Equal("", result);
      // Address type 3 carries a length-prefixed name, where 11 is the length of "far.invalid";
      // 5222 = 20*256 + 102, sent high byte first.
      Assert.Equal(new byte[] { 5, 1, 0, 3, 11 }.Concat(System.Text.Encoding.ASCII.GetBytes("far.invalid")).Concat(new byte[] { 20, 102 }), request);
      server.Join();
      target.Stop();
      proxy.Stop();
      core.Shutdown(null);
    }

    [Fact]
    public void ConnectThroughSocks5CallsBackWithAnErrorWhenTheProxyFails()
    {
      Core core = CoreFixture.Start();
      TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
      proxy.Start();
      int port = ((IPEndPoint) proxy.LocalEndpoint).Port;
      string result = null;
      ManualResetEvent done = new ManualResetEvent(false);
      Action<Socket, string> callback = (socket, error) => { result = error; done.Set(); };

      // A proxy name that does not resolve is not replaced by the destination's address
      core.SetProxyInfo(ShaimProxyType.Socks5, "proxy.invalid", port, "user", "pass");
      core.ConnectThroughGlobalProxy("127.0.0.1", 5222, callback);
      Assert.True(done.WaitOne(5000));
      // The error reports the proxy name, and Pending being false shows that nothing connected to
      // the listener.
      Assert.StartsWith("Cannot resolve server", result);
      Assert.False(proxy.Pending());

      // The proxy closes the connection, or resets it, in the middle of the handshake, or closes it instead of its reply
      core.SetProxyInfo(ShaimProxyType.Socks5, "127.0.0.1", port, "user", "pass");
      // Stage 0 closes after the greeting, and stage 1 sets a zero-timeout linger so the close
      // resets the connection. Stage 2 accepts with method 0, reads the connect request and closes
      // instead of replying.
      foreach (int stage in new[] { 0, 1, 2 }) {
        Thread server = new Thread(() => {
          using (Socket s = proxy.AcceptSocket()) {
            s.Receive(new byte[4], 4, SocketFlags.None);
            s.LingerState = new LingerOption(stage == 1, 0);
            if (stage == 2) {
              s.Send(new byte[] { 5, 0 });
              s.Receive(new byte[256]);
            }
          }
        });
        server.Start();
        done.Reset();
        core.ConnectThroughGlobalProxy("127.0.0.1", 5222, callback);
        Assert.True(done.WaitOne(5000));
        // Each failure stage must produce an error text starting with "SOCKS5".
        Assert.StartsWith("SOCKS5", result);
        server.Join();
      }
      proxy.Stop();
      core.Shutdown(null);
    }

    [Fact]
    public void ContactListMergesUnmergesAndKeepsItsLayout()
    {
      Core core = CoreFixture.Start();
      Recorder jabber = new Recorder("jabber");
      Recorder msn = new Recorder("msn");
      ContactList list = core.ContactList;
      // a and b share one address on two different protocols.
      ShaimContact a = list.RegisterContact(jabber, "bob@example.org", 0, "Friends", list.Groups.Count);
      ShaimContact b = list.RegisterContact(msn, "bob@example.org", 0, "Friends", list.Groups.Count);
      ShaimContact c = list.RegisterContact(msn, "carol@example.org", 1, "Work", list.Groups.Count);
      ShaimContact stranger = list.RegisterContact(msn, "eve@example.org");
      // Announcing msn's list merges contacts with the same address under one parent.
      list.AnnounceMergedList(msn);
      Assert.Same(a.Parent, b.Parent);
      Assert.Equal(new[] { "Friends", "Work" }, list.Groups.Select(g => g.DisplayName));
      // Registered without a group, the stranger lands in a group with an empty name, which Groups
      // does not list.
      Assert.Equal("", stranger.Group.DisplayName);
      // Asking for msn returns only the msn contact, not the merged jabber one.
      Assert.Equal(new[] { b }, list.GetFullContacts(msn, "bob@example.org"));

      list.UpdateContactStatus(a, ContactStatus.Away);
      list.UpdateContactStatus(b, ContactStatus.Online);
      // The parent takes Online from b rather than Away from a.
      Assert.Equal(ContactStatus.Online, a.Parent.Status);
      list.ShowOfflineContacts = false;
      // Carol's status was never updated, so hiding offline contacts empties Work, and hiding
      // empty groups then drops Work from Groups.
      Assert.Empty(list.Groups.Single(g => g.DisplayName == "Work").ContactsView);
      list.ShowEmptyGroups = false;
      Assert.Equal(new[] { "Friends" }, list.Groups.Select(g => g.DisplayName));
      list.ShowOfflineContacts = true;
      list.ShowEmptyGroups = true;

      a.Parent.DisplayName = "Bob";
      string guid = a.Parent.Guid;
      list.Unmerge(msn);
      // Unmerging msn leaves a's parent holding only a, and Work, which held only an msn contact,
      // disappears.
      Assert.Equal(new[] { a }, a.Parent.Contacts);
      Assert.Equal(new[] { "Friends" }, list.Groups.Select(g => g.DisplayName));
      core.Shutdown(null);

      // The next start finds the meta contact again, by its saved identity and name
      core = CoreFixture.Start(core.PrefDir);
      ShaimContact again = core.ContactList.RegisterContact(msn, "bob@example.org", 0, "Friends", 0);
      Assert.Equal(guid, again.Parent.Guid);
      Assert.Equal("Bob", again.Parent.DisplayName);
      core.Shutdown(null);
    }
  }
}
