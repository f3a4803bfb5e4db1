using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using renvevio.shaim;
using Xunit;

namespace Shaim.Tests
{
  /// <summary>Starts the stand-in MSN server (stubs/MsnServer) with three test users, once for the MSN tests.</summary>
  public sealed class MsnServerFixture : IDisposable
  {
    private const string Accounts = "user alice@shaim.test alicepw Alice\ngroup Friends\ngroup Work\ncontact bob@shaim.test FL,AL Friends\n"
      + "contact dave@shaim.test FL,AL Work\n"
      + "user bob@shaim.test bobpw Bob\ncontact alice@shaim.test FL,AL\n"
      + "user carol@shaim.test carolpw Carol\ngroup Family\ncontact alice@shaim.test FL,AL\n"
      + "user dave@shaim.test davepw Dave\ncontact alice@shaim.test FL,AL\n";
    public const int Port = 18630;

    /// <summary>
    /// A fresh directory per fixture, so parallel or leftover runs never share accounts or
    /// certificates; Dispose deletes it.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "shaim-msn-" + Guid.NewGuid().ToString("N"));
    private readonly Process server;
    private readonly StringBuilder output = new StringBuilder();

    public MsnServerFixture()
    {
      string outDir = AppDomain.CurrentDomain.BaseDirectory;
      Directory.CreateDirectory(dir);
      File.WriteAllText(Path.Combine(dir, "accounts.txt"), Accounts);
      // Runs the stubs' make-cert.sh to write the certificate into dir/cert; a non-zero exit fails
      // the fixture before the server is started.
      Process cert = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(outDir, "..", "stubs", "MsnServer", "make-cert.sh") + "\" \"" + Path.Combine(dir, "cert") + "\"") { UseShellExecute = false });
      cert.WaitForExit();
      Assert.Equal(0, cert.ExitCode);

      // Passes the server its accounts file, the PFX written above, Port, Port + 1 and 443.
      ProcessStartInfo psi = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" \"{2}\" {3} {4} 443",
        Path.Combine(outDir, "stubs", "MsnServer.exe"), Path.Combine(dir, "accounts.txt"), Path.Combine(dir, "cert", "msn-server.pfx"), Port, Port + 1));
      psi.UseShellExecute = false;
      psi.RedirectStandardOutput = true;
      server = Process.Start(psi);
      // Output lines arrive on a thread-pool thread, so the appends and the Output getter share
      // the same lock on the builder.
      server.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
      server.BeginOutputReadLine();
      // The constructor blocks for up to 15 seconds until the server prints its ready line; on
      // timeout the assertion message carries everything it printed so far.
      Assert.True(MsnTests.WaitFor(() => Output.Contains("MsnServer ready")), "the stand-in MSN server did not start: " + Output);
    }

    /// <summary>The server's TLS certificate (for nexus.passport.com and localhost, trusted by Mono here).</summary>
    public string Certificate
    {
      get { return Path.Combine(dir, "cert", "msn-server.pfx"); }
    }

    /// <summary>What the server has printed: every line it received and sent.</summary>
    public string Output
    {
      get { lock (output) { return output.ToString(); } }
    }

    public void Dispose()
    {
      // Kill before deleting the directory, because the server still has the accounts file and
      // certificate open.
      server.Kill();
      server.WaitForExit();
      Directory.Delete(dir, true);
    }
  }

  /// <summary>
  /// xUnit builds one MsnTests per test, so events, core and userInfo start empty each time, while
  /// the one MsnServerFixture and its server are shared by all tests of the class.
  /// </summary>
  public class MsnTests : IClassFixture<MsnServerFixture>, IDisposable
  {
    private readonly MsnServerFixture server;
    private readonly List<ShaimEvent> events = new List<ShaimEvent>();
    private Core core;
    private string userInfo;

    public MsnTests(MsnServerFixture server)
    {
      this.server = server;
    }

    public void Dispose()
    {
      // core stays null for a test that set it to null after shutting it down itself, so no core
      // is shut down twice.
      if (core != null) {
        core.Shutdown(null);
      }
    }

    /// <summary>
    /// Polls every 50 ms for up to 15 seconds, then evaluates the condition once more and returns
    /// that result, so a condition that becomes true just at the deadline still counts.
    /// </summary>
    public static bool WaitFor(Func<bool> condition)
    {
      Stopwatch watch = Stopwatch.StartNew();
      while (!condition() && watch.ElapsedMilliseconds < 15000) {
        Thread.Sleep(50);
      }
      return condition();
    }

    private T Event<T>(Func<T, bool> match) where T : ShaimEvent
    {
      T found = null;
      // The lambda assigns found as a side effect; WaitFor's last call leaves it set to the match,
      // or null after a timeout.
      WaitFor(() => (found = Events<T>().FirstOrDefault(match)) != null);
      Assert.True(found != null, "no " + typeof(T).Name);
      return found;
    }

    private List<T> Events<T>() where T : ShaimEvent
    {
      // Copies under the lock, because Record is called from the core's event threads while tests
      // read.
      lock (events) { return events.OfType<T>().ToList(); }
    }

    private void Record<T>(T evnt) where T : ShaimEvent
    {
      lock (events) { events.Add(evnt); }
    }

    /// <summary>Starts a core and signs in an account whose MsnLib protocols are the given users, on the stand-in server.</summary>
    private IProtocolPlugin[] SignIn(params string[] userAndPassword)
    {
      // userInfo must be set before this call, because NewAccount copies it into the account
      // before the plug-ins connect.
      core = CoreFixture.Start();
      core.RegisterHandler(core.UISet, new ShaimConnectionCompleteEvent.Handler(Record));
      core.RegisterHandler(core.UISet, new ShaimConnectionFailedEvent.Handler(Record));
      core.RegisterHandler(core.UISet, new ShaimMessageReceivedEvent.Handler(Record));
      core.RegisterHandler(core.UISet, new ShaimTypingNotificationReceivedEvent.Handler(Record));
      core.RegisterHandler(core.UISet, new ShaimContactUpdateEvent.Handler(Record));
      core.RegisterHandler(core.UISet, new ShaimRequestDecisionEvent.Handler(Record));
      core.RegisterHandler(core.UISet, new ShaimFileTransferInvitationEvent.Handler(Record));
      ShaimAccount account = NewAccount(false, userAndPassword);
      core.SignIn(account, "accountpw");
      // The plug-ins come back in the order the users were given, so plugins[0] is the first user.
      return account.Protocols.Select(p => p.Plugin).ToArray();
    }

    /// <summary>Saves an account whose MsnLib protocols are the given users, on the stand-in server.</summary>
    private ShaimAccount NewAccount(bool autoStart, params string[] userAndPassword)
    {
      ShaimProtocolPluginInfo msn = core.ListInstalledProtocolPlugins().First(p => p.PluginName == "MsnLib.dll");
      ShaimAccount account = new ShaimAccount("msn", "accountpw", autoStart);
      account.UserInfo = userInfo;
      // Arguments are read in pairs of user and password; an odd count throws when the missing
      // password at i + 1 is read.
      for (int i = 0; i < userAndPassword.Length; i += 2) {
        ShaimProtocolInfo protocol = new ShaimProtocolInfo(account, userAndPassword[i], msn);
        ReadOnlyCollection<ShaimConfigPrompt> settings = core.LoadDefaultProtocolSettings(msn);
        settings.OfType<ShaimConfigStringPrompt>().Single(p => p.PluginOption.PreferenceKey == "Server").Value = "127.0.0.1";
        settings.OfType<ShaimConfigLongPrompt>().Single(p => p.PluginOption.PreferenceKey == "Port").Value = MsnServerFixture.Port;
        protocol.SaveProtocolSettings(settings);
        // Sets the protocol's password, changing it from empty under the account password
        // "accountpw" that SignIn later signs in with.
        core.ChangeProtocolPassword(protocol, "accountpw", "", userAndPassword[i + 1]);
        account.Protocols.Add(protocol);
      }
      core.SaveAccount(account, "accountpw");
      return account;
    }

    private ShaimContact Contact(IProtocolPlugin plugin, string name)
    {
      ShaimContact contact = null;
      // A contact appears only after the server has sent the list, so this polls the core's
      // contact list rather than reading it once.
      WaitFor(() => (contact = core.ContactList.GetFullContacts(plugin, name).FirstOrDefault()) != null);
      Assert.NotNull(contact);
      return contact;
    }

    /// <summary>The MsnLib plug-in assembly, as the core loads it.</summary>
    private static Assembly MsnLib()
    {
      return Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", "protocols", "MsnLib.dll"));
    }

    /// <summary>The plug-in's renvevio.MsnLib.Session.</summary>
    private static dynamic Session(IProtocolPlugin plugin)
    {
      // Reads the private _session field by reflection; returning dynamic lets tests call MsnLib
      // members without referencing the assembly at compile time.
      return plugin.GetType().GetField("_session", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
    }

    /// <summary>Sends an MSNSLP file INVITE with this context through a switchboard, in P2P chunks of 1202 bytes of one
    /// message; returns their number.</summary>
    private static int SendFileInvite(dynamic switchboard, string from, string to, byte[] context)
    {
      // Content-Length uses request.Length in characters, which equals its byte count because the
      // body is ASCII (Base64 and fixed text).
      string request = "EUF-GUID: {5D3E02AB-6190-11D3-BBBB-00C04F795683}\r\nSessionID: 4242\r\nAppID: 2\r\nContext: " + Convert.ToBase64String(context) + "\r\n\r\n\0";
      byte[] slp = Encoding.UTF8.GetBytes("INVITE MSNMSGR:" + to + " MSNSLP/1.0\r\nTo: <msnmsgr:" + to + ">\r\nFrom: <msnmsgr:" + from + ">\r\n"
        + "Via: MSNSLP/1.0/TLP ;branch={" + Guid.NewGuid() + "}\r\nCSeq: 0\r\nCall-ID: {" + Guid.NewGuid() + "}\r\nMax-Forwards: 0\r\n"
        + "Content-Type: application/x-msnmsgr-sessionreqbody\r\nContent-Length: " + request.Length + "\r\n\r\n" + request);
      Assembly msnlib = ((object)switchboard).GetType().Assembly;
      int chunks = 0;
      // Splits the UTF-8 bytes into 1202-byte pieces: for example, 1500 bytes go out at offsets 0
      // and 1202, the second piece holding 298 bytes, and 2 is returned.
      for (int offset = 0; offset < slp.Length; offset += 1202, chunks++) {
        dynamic chunk = Activator.CreateInstance(msnlib.GetType("renvevio.MsnLib.Utility.Message"), Enum.Parse(msnlib.GetType("renvevio.MsnLib.MessageType"), "SLP"));
        chunk.SetAttribute("P2P-Dest", to);
        // Every chunk shares MsgID 77 and TotalSize, and only Offset differs, which is how the
        // receiver joins them into one message.
        chunk.Header.MsgID = 77u;
        chunk.Header.Offset = (ulong)offset;
        chunk.Header.TotalSize = (ulong)slp.Length;
        chunk.SetBinaryData(slp.Skip(offset).Take(1202).ToArray());
        switchboard.SendMessage(chunk);
      }
      return chunks;
    }

    /// <summary>The contact, once the other user is seen online.</summary>
    private ShaimContact Online(IProtocolPlugin plugin, string name)
    {
      ShaimContact contact = Contact(plugin, name);
      // A contact can be listed before its presence arrives, so this also waits for Available.
      Assert.True(WaitFor(() => contact.Status == ContactStatus.Available));
      return contact;
    }

    [Fact]
    public void SignInBringsTheContactListAndRequestsAndPresenceAndSignOutEndsIt()
    {
      IProtocolPlugin[] plugins = SignIn("alice@shaim.test", "alicepw", "bob@shaim.test", "bobpw");
      // Bob signs in alongside alice, so each appears on the other's list and presence can be
      // watched from both sides.
      IProtocolPlugin alice = plugins[0], bob = plugins[1];
      Event<ShaimConnectionCompleteEvent>(e => e.Plugin == alice);
      Event<ShaimConnectionCompleteEvent>(e => e.Plugin == bob);
      Assert.True(alice.IsConnected);

      ShaimContact bobOfAlice = Contact(alice, "bob@shaim.test");
      // The group and alias come from the fixture's script: bob is in alice's Friends group, while
      // alice is in no group on bob's list and lands in the core's Contacts group.
      Assert.Equal("Friends", bobOfAlice.Group.DisplayName);
      Assert.Equal("Bob", bobOfAlice.Alias);
      Assert.Equal("Contacts", Contact(bob, "alice@shaim.test").Group.DisplayName);

      // carol has alice on her list, alice not carol: alice is asked, and her answer goes to the server
      ShaimRequestDecisionEvent request = Event<ShaimRequestDecisionEvent>(e => e.Message.Contains("carol@shaim.test"));
      // Invokes the handler registered for Yes with the request's own data, as a UI would when the
      // user accepts.
      request.Responses[ShaimRequestDecisionEvent.Decision.Yes](request.Data);
      Assert.True(WaitFor(() => server.Output.Contains(" AL N=carol@shaim.test")));
      Assert.True(WaitFor(() => bobOfAlice.Status == ContactStatus.Available));

      core.RaiseShaimEvent(new ShaimSignOutEvent { Target = bob });
      Assert.True(WaitFor(() => bobOfAlice.Status == ContactStatus.Offline));
      // Reconnects bob's plug-in with its saved protocol, which is the second one of the active
      // account, under the account password.
      bob.Connect(core.ActiveAccount.Protocols[1], "accountpw");
      Assert.True(WaitFor(() => Contact(alice, "bob@shaim.test").Status == ContactStatus.Available));

      // SignOutAll completes before returning here, since IsConnected is checked without waiting.
      core.SignOutAll();
      Assert.False(alice.IsConnected);
      Assert.False(bob.IsConnected);
    }

    [Fact]
    public void MessagesTypingAndPersonalMessagesPassBetweenTwoUsers()
    {
      // the account's user info, handed to the plug-in before it connects, is sent once it has signed in
      userInfo = "at <b>home</b>";
      IProtocolPlugin[] plugins = SignIn("alice@shaim.test", "alicepw", "bob@shaim.test", "bobpw");
      IProtocolPlugin alice = plugins[0], bob = plugins[1];
      Event<ShaimConnectionCompleteEvent>(e => e.Plugin == bob);
      ShaimContact bobOfAlice = Online(alice, "bob@shaim.test");
      // The profile arrives without the bold tags, so the markup in the user info is stripped
      // before bob's side sees it.
      Assert.True(WaitFor(() => Contact(bob, "alice@shaim.test").Info.Profile == "at home"));

      core.RaiseShaimEvent(new ShaimMessageSentEvent { Contact = bobOfAlice, Message = "hello bob" });
      ShaimMessageReceivedEvent atBob = Event<ShaimMessageReceivedEvent>(e => e.Contact.Protocol == bob);
      Assert.Equal("alice@shaim.test", atBob.Contact.Name);
      Assert.Equal("hello bob", atBob.Message);

      core.RaiseShaimEvent(new ShaimMessageSentEvent { Contact = atBob.Contact, Message = "hi <alice>" });
      // The angle brackets arrive escaped as HTML entities on alice's side.
      Assert.Equal("hi &lt;alice&gt;", Event<ShaimMessageReceivedEvent>(e => e.Contact.Protocol == alice).Message);

      ((ITypingNotificationPlugin)alice).SendTypingNotification(bobOfAlice, ShaimTypingNotification.Typing);
      Event<ShaimTypingNotificationReceivedEvent>(e => e.Contact.Protocol == bob && e.Notification == ShaimTypingNotification.Typing);

      ((IAwayMessagePlugin)alice).SetAwayMessage("Out to lunch");
      // Setting an away message changes alice's status on bob's list to Away.
      Assert.True(WaitFor(() => Contact(bob, "alice@shaim.test").Status == ContactStatus.Away));

      ((IUserInfoPlugin)alice).SetUserInfo("at <b>work</b>");
      Event<ShaimContactUpdateEvent>(e => e.Changes.Any(c => c.Contact.Protocol == bob && c.Contact.Info.Profile == "at work"));

      // its length is counted in UTF-8 bytes
      string note = "в отпуске до понедельника, пишите на рабочую почту";
      ((IUserInfoPlugin)alice).SetUserInfo(note);
      Event<ShaimContactUpdateEvent>(e => e.Changes.Any(c => c.Contact.Protocol == bob && c.Contact.Info.Profile == note));
    }

    [Fact]
    public void AUserNotOnTheListWritesTypesOffersAFileAndCancelsAnInvitation()
    {
      // carol has alice on her list; alice has not added carol
      IProtocolPlugin[] plugins = SignIn("alice@shaim.test", "alicepw", "carol@shaim.test", "carolpw");
      IProtocolPlugin alice = plugins[0], carol = plugins[1];
      Event<ShaimConnectionCompleteEvent>(e => e.Plugin == alice);
      ShaimContact aliceOfCarol = Online(carol, "alice@shaim.test");
      core.RaiseShaimEvent(new ShaimMessageSentEvent { Contact = aliceOfCarol, Message = "it is carol" });
      ShaimMessageReceivedEvent atAlice = Event<ShaimMessageReceivedEvent>(e => e.Contact.Protocol == alice);
      Assert.Equal("carol@shaim.test", atAlice.Contact.Name);
      Assert.Equal("it is carol", atAlice.Message);

      // on a second switchboard, which carol opens as a conversation does: typing, a file of 3 GB
      Assembly msnlib = carol.GetType().Assembly;
      dynamic switchboard = Activator.CreateInstance(msnlib.GetType("renvevio.MsnLib.Utility.Switchboard"), Session(carol),
        Enum.Parse(msnlib.GetType("renvevio.MsnLib.Utility.SwitchboardType"), "Conversation"));
      switchboard.UsersToInvite.Add("alice@shaim.test");
      switchboard.Connect();
      // Messages are sent only once alice has joined, which makes her the one participant.
      Assert.True(WaitFor(() => switchboard.Participants.Count == 1));
      switchboard.SendTypingNotification();
      // The typing notice and the later file offer are tied to the same contact object that
      // carol's first message created on alice's side.
      Assert.Same(atAlice.Contact, Event<ShaimTypingNotificationReceivedEvent>(e => e.Contact.Protocol == alice).Contact);
      byte[] context = new byte[40];
      // The size is written as a 64-bit value at offset 8 and the UTF-16 name at offset 20;
      // 3,000,000,000 is above int.MaxValue (2,147,483,647), so the assertion below fails if the
      // size is read as 32 bits.
      BitConverter.GetBytes(3000000000L).CopyTo(context, 8);
      Encoding.Unicode.GetBytes("disk.iso").CopyTo(context, 20);
      SendFileInvite(switchboard, "carol@shaim.test", "alice@shaim.test", context);
      ShaimFileTransferInvitationEvent offer = Event<ShaimFileTransferInvitationEvent>(e => true);
      Assert.Equal("disk.iso", offer.FileName);
      Assert.Equal(3000000000L, offer.FileSize);
      Assert.Same(atAlice.Contact, offer.FileTransfer.Other);

      // an invitation's cancel carries no application id
      string cancelled = null;
      // Records the cookie and cancel code so that a single string comparison checks both.
      Action<object, string, string> onCancel = (session, cookie, reason) => cancelled = cookie + " " + reason;
      EventInfo cancel = ((object)Session(alice)).GetType().GetEvent("FileTransferCancelled");
      // Delegate.CreateDelegate converts the Action to the event's own delegate type, which the
      // test cannot name at compile time.
      cancel.AddEventHandler(Session(alice), Delegate.CreateDelegate(cancel.EventHandlerType, onCancel.Target, onCancel.Method));
      dynamic invite = Activator.CreateInstance(msnlib.GetType("renvevio.MsnLib.Utility.Message"), Enum.Parse(msnlib.GetType("renvevio.MsnLib.MessageType"), "Text"));
      invite.ContentType = "text/x-msmmsginvite";
      // The body has only the command, cookie and cancel code headers; alice's session must still
      // raise FileTransferCancelled with cookie 1234 and REJECT.
      invite.SetBinaryData(Encoding.UTF8.GetBytes("Invitation-Command: CANCEL\r\nInvitation-Cookie: 1234\r\nCancel-Code: REJECT\r\n\r\n"));
      switchboard.SendMessage(invite);
      Assert.True(WaitFor(() => cancelled == "1234 REJECT"));
    }

    [Fact]
    public void AContactAddedIntoAGroupIsPutIntoIt()
    {
      IProtocolPlugin carol = SignIn("carol@shaim.test", "carolpw")[0];
      Event<ShaimConnectionCompleteEvent>(e => e.Plugin == carol);
      dynamic session = Session(carol);
      // The group is looked up by name because its ID is assigned by the server.
      string family = session.Userlist.FindGroupByName("Family").ID;
      session.NotificationBoard.AddContact("dave@shaim.test", "Dave", family, (dynamic)Enum.Parse(MsnLib().GetType("renvevio.MsnLib.UserListType"), "Forward"));
      // Matches an ADC line for the FL list with a contact id and the Family group's ID; the
      // server output is the assertion message on failure.
      Assert.True(WaitFor(() => Regex.IsMatch(server.Output, "> ADC \\d+ FL C=[-0-9a-f]+ " + family)), server.Output);
    }

    [Fact]
    public void TheChallengeIsAnsweredWithTheMsnp11Hash()
    {
      // answers of the MSNP11 algorithm for MsnLib's product id and key, to challenges of 18 and 20 digits
      MethodInfo hash = MsnLib().GetType("renvevio.MsnLib.Utility.Notification").GetMethod("Create11QryHash", BindingFlags.NonPublic | BindingFlags.Static);
      Assert.Equal("7f1e6b9ae166738d02459cc3d8dd00e3", hash.Invoke(null, new object[] { "462642859319444228" }));
      Assert.Equal("de7a2eff98688332ad5569c52832d8bd", hash.Invoke(null, new object[] { "12345678901234567890" }));
    }

    [Fact]
    public void AServerNameThatDoesNotResolveIsReportedToTheCaller()
    {
      string error = null;
      Action<Socket, string> connected = (socket, message) => error = message;
      MethodInfo connect = MsnLib().GetType("renvevio.MsnLib.Utility.ServerConnection").GetMethod("CreateDirectConnectSocket");
      // Names under .invalid never resolve, so the failure comes from the resolve step and is
      // reported through the callback rather than thrown.
      connect.Invoke(null, new object[] { "no-such-host.invalid", MsnServerFixture.Port, connected });
      Assert.True(WaitFor(() => error != null));
      Assert.StartsWith("Cannot resolve server", error);
    }

    [Fact]
    public void ANexusThatHangsUpBeforeTheBlankLineFailsTheLogin()
    {
      // a nexus that closes the connection after its status line, reached through the session's socket factory
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      // Accepts one connection, completes TLS with the fixture's certificate, reads the request
      // and writes only a status line; leaving the using block closes the connection before any
      // blank line is sent.
      ThreadPool.QueueUserWorkItem(state => {
        using (TcpClient client = listener.AcceptTcpClient()) {
          SslStream ssl = new SslStream(client.GetStream());
          ssl.AuthenticateAsServer(new X509Certificate2(server.Certificate, ""));
          ssl.Read(new byte[1024], 0, 1024);
          ssl.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\n"));
        }
      });
      Assembly msnlib = MsnLib();
      object session = Activator.CreateInstance(msnlib.GetType("renvevio.MsnLib.Session"), "alice@shaim.test", "alicepw");
      // The factory ignores the requested host and port and hands the nexus a socket to the local
      // listener, with an empty message.
      Action<string, int, Delegate> factory = (host, port, callback) =>
        callback.DynamicInvoke(new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port).Client, "");
      session.GetType().GetProperty("ProxiedSocketFactory").SetValue(session,
        Delegate.CreateDelegate(msnlib.GetType("renvevio.MsnLib.ProxiedSocketFactoryDelegate"), factory.Target, factory.Method));
      object nexus = Activator.CreateInstance(msnlib.GetType("renvevio.MsnLib.Utility.Nexus"), session);
      string failure = null;
      Action<object, string> failed = (sender, message) => failure = message;
      EventInfo connectionFailed = nexus.GetType().GetEvent("ConnectionFailed");
      connectionFailed.AddEventHandler(nexus, Delegate.CreateDelegate(connectionFailed.EventHandlerType, failed.Target, failed.Method));
      // Connect runs asynchronously, so the failure is waited for rather than checked after the
      // call.
      nexus.GetType().GetMethod("Connect").Invoke(nexus, new object[] { "" });
      Assert.True(WaitFor(() => failure != null));
      listener.Stop();
    }

    [Fact]
    public void AMessageToAnOfflineContactDoesNotHoldBackTheNextOne()
    {
      IProtocolPlugin[] plugins = SignIn("alice@shaim.test", "alicepw", "dave@shaim.test", "davepw");
      IProtocolPlugin alice = plugins[0], dave = plugins[1];
      Event<ShaimConnectionCompleteEvent>(e => e.Plugin == dave);
      ShaimContact daveOfAlice = Online(alice, "dave@shaim.test");
      // Dave is signed out after he was seen online, so alice's message goes to a contact who is
      // offline.
      core.RaiseShaimEvent(new ShaimSignOutEvent { Target = dave });
      Assert.True(WaitFor(() => daveOfAlice.Status == ContactStatus.Offline));

      core.RaiseShaimEvent(new ShaimMessageSentEvent { Contact = daveOfAlice, Message = "are you there?" });
      // Waits until the server has printed a line containing "217 " in answer to the message to
      // offline dave.
      Assert.True(WaitFor(() => server.Output.Contains("217 ")));
      dave.Connect(core.ActiveAccount.Protocols[1], "accountpw");
      Assert.True(WaitFor(() => daveOfAlice.Status == ContactStatus.Available));
      // The second message goes to the same contact after dave reconnects; the test fails if the
      // first, undelivered message blocks it.
      core.RaiseShaimEvent(new ShaimMessageSentEvent { Contact = daveOfAlice, Message = "now you are" });
      Assert.Equal("now you are", Event<ShaimMessageReceivedEvent>(e => e.Contact.Protocol == dave).Message);
    }

    [Fact]
    public void AFileOfferInTwoP2PChunksReachesThePluginAsOne()
    {
      IProtocolPlugin[] plugins = SignIn("alice@shaim.test", "alicepw", "bob@shaim.test", "bobpw");
      IProtocolPlugin alice = plugins[0], bob = plugins[1];
      Event<ShaimConnectionCompleteEvent>(e => e.Plugin == alice);
      ShaimContact aliceOfBob = Online(bob, "alice@shaim.test");
      // Sending a message first gives bob's session a switchboard with alice, which Switches[0]
      // below refers to.
      core.RaiseShaimEvent(new ShaimMessageSentEvent { Contact = aliceOfBob, Message = "a file for you" });
      Event<ShaimMessageReceivedEvent>(e => e.Contact.Protocol == alice);

      // bob's switchboard with alice sends an MSNSLP file INVITE as two P2P chunks of one message
      string name = "holiday photos from the long summer trip to the mountains and the lakes.zip";
      // The name is 75 characters, so it takes 150 UTF-16 bytes from offset 20; 638 bytes of
      // context become 852 Base64 characters, enough to push the INVITE past 1202 bytes into
      // exactly two chunks.
      byte[] context = new byte[638];
      BitConverter.GetBytes(638).CopyTo(context, 0);
      BitConverter.GetBytes(2).CopyTo(context, 4);
      BitConverter.GetBytes(123456L).CopyTo(context, 8);
      Encoding.Unicode.GetBytes(name).CopyTo(context, 20);
      // Checking the chunk count proves the offer really is split in two before checking that it
      // arrives as one.
      Assert.Equal(2, SendFileInvite(Session(bob).Switches[0], "bob@shaim.test", "alice@shaim.test", context));

      ShaimFileTransferInvitationEvent offer = Event<ShaimFileTransferInvitationEvent>(e => true);
      Assert.Equal(name, offer.FileName);
      Assert.Equal(123456, offer.FileSize);
      Assert.Equal("bob@shaim.test", offer.FileTransfer.Other.Name);
    }

    [Fact]
    public void ShaimExeSignsInTheAutoStartAccount()
    {
      // the account is made by a core, then shaim.exe is started with its preferences, as a user restarts it
      string dir = CoreFixture.NewPrefDir();
      core = CoreFixture.Start(dir);
      NewAccount(true, "carol@shaim.test", "carolpw");
      core.Shutdown(null);
      // Clearing core stops Dispose from shutting down the core that was already shut down.
      core = null;

      // shaim.exe is given the same directory for preferences and, under logs, for its logs, so it
      // finds the auto-start account the core just saved.
      Process shaim = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" -prefs:{1} -logs:{1}/logs",
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shaim.exe"), dir)) { UseShellExecute = false });
      try {
        // Waiting for carol's TWN line in the server output shows that shaim.exe signed in on its
        // own; the process is killed in every case.
        Assert.True(WaitFor(() => server.Output.Contains("TWN I carol@shaim.test")), server.Output);
      } finally {
        shaim.Kill();
        shaim.WaitForExit();
      }
    }

    [Fact]
    public void AWrongPasswordEndsInConnectionFailed()
    {
      IProtocolPlugin alice = SignIn("alice@shaim.test", "wrong")[0];
      ShaimConnectionFailedEvent failed = Event<ShaimConnectionFailedEvent>(e => e.Plugin == alice);
      Assert.Equal(ShaimProtocolError.InvalidCredentials, failed.Error);
      Assert.False(alice.IsConnected);
    }
  }
}
