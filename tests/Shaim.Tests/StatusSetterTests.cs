using System.Collections.Generic;
using System.Linq;
using System.Threading;

using renvevio.shaim;
using Xunit;

namespace Shaim.Tests
{
  /// <summary>A protocol plug-in on the test side: it connects at once and records what the plug-ins ask of it;
  /// the tests raise the events a protocol raises.</summary>
  public class TestProtocol : IProtocolPlugin, IIdleTimePlugin
  {
    private readonly ICore core;
    public readonly List<int> IdleTimes = new List<int>();

    public TestProtocol(ICore core)
    {
      this.core = core;
    }

    /// <summary>Signs in a new account holding one TestProtocol.</summary>
    public static TestProtocol SignIn(Core core)
    {
      ShaimAccount account = new ShaimAccount("test", "pw", false);
      // Uses the entry of the first installed protocol plug-in, so at least one must be installed;
      // its plug-in is then replaced by this TestProtocol.
      ShaimProtocolInfo info = new ShaimProtocolInfo(account, "someone", core.ListInstalledProtocolPlugins()[0]);
      TestProtocol protocol = new TestProtocol(core);
      info.Plugin = protocol;
      account.Protocols.Add(info);
      core.SignIn(account, "pw");
      return protocol;
    }

    public void Connect(ShaimProtocolInfo info, string accountPassword)
    {
      IsConnected = true;
      // Raising the completion event from inside Connect lets sign-in finish without any network.
      core.RaiseShaimEvent(new ShaimConnectionCompleteEvent { Plugin = this });
    }

    public void ReconnectExistingSession() { }
    public void SetIdleTime(ref int minutes) { IdleTimes.Add(minutes); }
    public bool EnableLogging { get; set; }
    public bool IsConnected { get; set; }
    public string Username { get { return "someone"; } }
    public string UsernameFormatter(string input) { return input; }
    public ShaimPluginInfo PluginInfo { get { return null; } }
    public int CompareTo(object obj) { return 0; }
    public void Dispose() { }
  }

  /// <summary>WindowsStatusSetter, as far as it runs without user32 (the idle reading) and session lock events.</summary>
  public class StatusSetterTests
  {
    private readonly Core core = CoreFixture.Start(CoreFixture.NewPrefDir("<UISet>StandInUI.dll</UISet><LoadAtStartup>WindowsStatusSetter.dll</LoadAtStartup>"));
    private readonly ShaimStatusMessage away = new ShaimStatusMessage { Name = "away", Message = "Away" };

    [Fact]
    public void SavesTheStatusWhenAProtocolDropsAndRestoresItOnConnect()
    {
      Assert.False(core.ListInstalledFunctionalityPlugins().Single(f => f.PluginInfo.PluginName == "WindowsStatusSetter.dll").Plugin.IsInactive);
      TestProtocol protocol = TestProtocol.SignIn(core);
      core.ActiveAccount.ActiveMessage = away;
      // A dropped protocol makes the setter save the active message. The message is then cleared,
      // so the next assertion can show that connection complete brings back the saved instance.
      core.RaiseShaimEvent(new ShaimProtocolErrorEvent { Plugin = protocol, Error = ShaimProtocolError.ServiceUnavailable });
      core.ActiveAccount.ActiveMessage = null;
      core.RaiseShaimEvent(new ShaimConnectionCompleteEvent { Plugin = protocol });
      Assert.Same(away, core.ActiveAccount.ActiveMessage);

      // Signed in, the timer reads the idle time each second; without user32 only that reading fails
      Thread.Sleep(2500);
      // 2500 ms allows at least two timer ticks; the core must still be signed in afterwards.
      Assert.True(core.IsSignedIn);
      core.Shutdown(null);
    }

    [Fact]
    public void SystemIdleHandsIdleMinutesToTheProtocolsAndSetsTheAwayOnIdleMessage()
    {
      TestProtocol protocol = TestProtocol.SignIn(core);
      // Marked AwayOnIdle and added to the account's messages, so this is the message set when the
      // system goes idle.
      away.Extra.Add("AwayOnIdle");
      core.ActiveAccount.StatusMessages.Add(away);
      core.RaiseInternalEvent("SystemIdle", 12);
      Assert.Same(away, core.ActiveAccount.ActiveMessage);
      core.RaiseInternalEvent("SystemNotIdle");
      Assert.Null(core.ActiveAccount.ActiveMessage);
      // Going idle passed 12 minutes to the protocol, and returning passed 0.
      Assert.Equal(new[] { 12, 0 }, protocol.IdleTimes);
      core.Shutdown(null);
    }

    [Fact]
    public void ReadsRestoreStatusWhenPreferencesAreUpdated()
    {
      TestProtocol protocol = TestProtocol.SignIn(core);
      // The setting is saved after the plug-in has started, so the expected null shows that the
      // changed value takes effect.
      core.SaveSetting("StatusSetter", "restorestatus", false);
      core.ActiveAccount.ActiveMessage = away;
      core.RaiseShaimEvent(new ShaimProtocolErrorEvent { Plugin = protocol, Error = ShaimProtocolError.ServiceUnavailable });
      core.ActiveAccount.ActiveMessage = null;
      core.RaiseShaimEvent(new ShaimConnectionCompleteEvent { Plugin = protocol });
      Assert.Null(core.ActiveAccount.ActiveMessage);
      core.Shutdown(null);
    }
  }
}
