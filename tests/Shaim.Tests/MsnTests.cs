using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using renvevio.shaim;
using Xunit;

namespace Shaim.Tests
{
  /// <summary>Starts the stand-in MSN server (stubs/MsnServer) with three test users, once for the MSN tests.</summary>
  public sealed class MsnServerFixture : IDisposable
  {
    private const string Accounts = "user alice@shaim.test alicepw Alice\ngroup Friends\ngroup Work\ncontact bob@shaim.test FL,AL Friends\n"
      + "user bob@shaim.test bobpw Bob\ncontact alice@shaim.test FL,AL\n"
      + "user carol@shaim.test carolpw Carol\ncontact alice@shaim.test FL,AL\n";
    public const int Port = 18630;

    private readonly string dir = Path.Combine(Path.GetTempPath(), "shaim-msn-" + Guid.NewGuid().ToString("N"));
    private readonly Process server;
    private readonly StringBuilder output = new StringBuilder();

    public MsnServerFixture()
    {
      string outDir = AppDomain.CurrentDomain.BaseDirectory;
      Directory.CreateDirectory(dir);
      File.WriteAllText(Path.Combine(dir, "accounts.txt"), Accounts);
      Process cert = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(outDir, "..", "stubs", "MsnServer", "make-cert.sh") + "\" \"" + Path.Combine(dir, "cert") + "\"") { UseShellExecute = false });
      cert.WaitForExit();
      Assert.Equal(0, cert.ExitCode);

      ProcessStartInfo psi = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" \"{2}\" {3} {4} 443",
        Path.Combine(outDir, "stubs", "MsnServer.exe"), Path.Combine(dir, "accounts.txt"), Path.Combine(dir, "cert", "msn-server.pfx"), Port, Port + 1));
      psi.UseShellExecute = false;
      psi.RedirectStandardOutput = true;
      server = Process.Start(psi);
      server.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
      server.BeginOutputReadLine();
      Assert.True(MsnTests.WaitFor(() => Output.Contains("MsnServer ready")), "the stand-in MSN server did not start: " + Output);
    }

    /// <summary>What the server has printed: every line it received and sent.</summary>
    public string Output
    {
      get { lock (output) { return output.ToString(); } }
    }

    public void Dispose()
    {
      server.Kill();
      server.WaitForExit();
      Directory.Delete(dir, true);
    }
  }

  public class MsnTests : IClassFixture<MsnServerFixture>, IDisposable
  {
    private readonly MsnServerFixture server;
    private readonly List<ShaimEvent> events = new List<ShaimEvent>();
    private Core core;

    public MsnTests(MsnServerFixture server)
    {
      this.server = server;
    }

    public void Dispose()
    {
      if (core != null) {
        core.Shutdown(null);
      }
    }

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
      WaitFor(() => (found = Events<T>().FirstOrDefault(match)) != null);
      Assert.True(found != null, "no " + typeof(T).Name);
      return found;
    }

    private List<T> Events<T>() where T : ShaimEvent
    {
      lock (events) { return events.OfType<T>().ToList(); }
    }

    private void Record<T>(T evnt) where T : ShaimEvent
    {
      lock (events) { events.Add(evnt); }
    }

    /// <summary>Starts a core and signs in an account whose MsnLib protocols are the given users, on the stand-in server.</summary>
    private IProtocolPlugin[] SignIn(params string[] userAndPassword)
    {
      core = CoreFixture.Start();
      core.RegisterHandler(core.UISet, new ShaimConnectionCompleteEvent.Handler(Record));
      core.RegisterHandler(core.UISet, new ShaimConnectionFailedEvent.Handler(Record));
      core.RegisterHandler(core.UISet, new ShaimMessageReceivedEvent.Handler(Record));
      core.RegisterHandler(core.UISet, new ShaimTypingNotificationReceivedEvent.Handler(Record));
      core.RegisterHandler(core.UISet, new ShaimContactUpdateEvent.Handler(Record));
      core.RegisterHandler(core.UISet, new ShaimRequestDecisionEvent.Handler(Record));

      ShaimProtocolPluginInfo msn = core.ListInstalledProtocolPlugins().First(p => p.PluginName == "MsnLib.dll");
      ShaimAccount account = new ShaimAccount("msn", "accountpw", false);
      for (int i = 0; i < userAndPassword.Length; i += 2) {
        ShaimProtocolInfo protocol = new ShaimProtocolInfo(account, userAndPassword[i], msn);
        ReadOnlyCollection<ShaimConfigPrompt> settings = core.LoadDefaultProtocolSettings(msn);
        settings.OfType<ShaimConfigStringPrompt>().Single(p => p.PluginOption.PreferenceKey == "Server").Value = "127.0.0.1";
        settings.OfType<ShaimConfigLongPrompt>().Single(p => p.PluginOption.PreferenceKey == "Port").Value = MsnServerFixture.Port;
        protocol.SaveProtocolSettings(settings);
        core.ChangeProtocolPassword(protocol, "accountpw", "", userAndPassword[i + 1]);
        account.Protocols.Add(protocol);
      }
      core.SaveAccount(account, "accountpw");
      core.SignIn(account, "accountpw");
      return account.Protocols.Select(p => p.Plugin).ToArray();
    }

    private ShaimContact Contact(IProtocolPlugin plugin, string name)
    {
      ShaimContact contact = null;
      WaitFor(() => (contact = core.ContactList.GetFullContacts(plugin, name).FirstOrDefault()) != null);
      Assert.NotNull(contact);
      return contact;
    }

    [Fact]
    public void SignInBringsTheContactListAndRequestsAndPresenceAndSignOutEndsIt()
    {
      IProtocolPlugin[] plugins = SignIn("alice@shaim.test", "alicepw", "bob@shaim.test", "bobpw");
      IProtocolPlugin alice = plugins[0], bob = plugins[1];
      Event<ShaimConnectionCompleteEvent>(e => e.Plugin == alice);
      Event<ShaimConnectionCompleteEvent>(e => e.Plugin == bob);
      Assert.True(alice.IsConnected);

      ShaimContact bobOfAlice = Contact(alice, "bob@shaim.test");
      Assert.Equal("Friends", bobOfAlice.Group.DisplayName);
      Assert.Equal("Bob", bobOfAlice.Alias);
      Assert.Equal("Contacts", Contact(bob, "alice@shaim.test").Group.DisplayName);

      // carol has alice on her list, alice not carol: alice is asked, and her answer goes to the server
      ShaimRequestDecisionEvent request = Event<ShaimRequestDecisionEvent>(e => e.Message.Contains("carol@shaim.test"));
      request.Responses[ShaimRequestDecisionEvent.Decision.Yes](request.Data);
      Assert.True(WaitFor(() => server.Output.Contains(" AL N=carol@shaim.test")));
      Assert.True(WaitFor(() => bobOfAlice.Status == ContactStatus.Available));

      core.RaiseShaimEvent(new ShaimSignOutEvent { Target = bob });
      Assert.True(WaitFor(() => bobOfAlice.Status == ContactStatus.Offline));
      bob.Connect(core.ActiveAccount.Protocols[1], "accountpw");
      Assert.True(WaitFor(() => Contact(alice, "bob@shaim.test").Status == ContactStatus.Available));

      core.SignOutAll();
      Assert.False(alice.IsConnected);
      Assert.False(bob.IsConnected);
    }

    [Fact]
    public void MessagesTypingAndPersonalMessagesPassBetweenTwoUsers()
    {
      IProtocolPlugin[] plugins = SignIn("alice@shaim.test", "alicepw", "bob@shaim.test", "bobpw");
      IProtocolPlugin alice = plugins[0], bob = plugins[1];
      Event<ShaimConnectionCompleteEvent>(e => e.Plugin == bob);
      ShaimContact bobOfAlice = Contact(alice, "bob@shaim.test");
      Assert.True(WaitFor(() => bobOfAlice.Status == ContactStatus.Available));

      core.RaiseShaimEvent(new ShaimMessageSentEvent { Contact = bobOfAlice, Message = "hello bob" });
      ShaimMessageReceivedEvent atBob = Event<ShaimMessageReceivedEvent>(e => e.Contact.Protocol == bob);
      Assert.Equal("alice@shaim.test", atBob.Contact.Name);
      Assert.Equal("hello bob", atBob.Message);

      core.RaiseShaimEvent(new ShaimMessageSentEvent { Contact = atBob.Contact, Message = "hi <alice>" });
      Assert.Equal("hi &lt;alice&gt;", Event<ShaimMessageReceivedEvent>(e => e.Contact.Protocol == alice).Message);

      ((ITypingNotificationPlugin)alice).SendTypingNotification(bobOfAlice, ShaimTypingNotification.Typing);
      Event<ShaimTypingNotificationReceivedEvent>(e => e.Contact.Protocol == bob && e.Notification == ShaimTypingNotification.Typing);

      ((IAwayMessagePlugin)alice).SetAwayMessage("Out to lunch");
      Assert.True(WaitFor(() => Contact(bob, "alice@shaim.test").Status == ContactStatus.Away));

      ((IUserInfoPlugin)alice).SetUserInfo("at <b>work</b>");
      Event<ShaimContactUpdateEvent>(e => e.Changes.Any(c => c.Contact.Protocol == bob && c.Contact.Info.Profile == "at work"));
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
