/*
 * xUnit tests drive a whole core through its public calls and check what shows through the account
 * list, the settings, the events it raises and the files it writes under PrefDir. Each test starts
 * a core from a fresh temporary preference folder through CoreFixture, and most end with
 * Shutdown(null). NewAccount is the shared setup: it builds an account with one MsnLib protocol,
 * stores the protocol password encrypted under the account password, saves the account and hands
 * back the entry the account list gives for that name. Several tests start a second core on the
 * same folder to check what a save leaves behind for the next start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using renvevio.shaim;
using renvevio.shaim.Services;
using Xunit;

namespace Shaim.Tests
{
  /// <summary>Start, accounts, sign in and out, settings, services and shutdown.</summary>
  public class CoreTests
  {
    /// <summary>
    /// The preference folder names StandInUI.dll as the UI set, and PluginName gives that same file
    /// name back; the log file is read only after Shutdown(null).
    /// </summary>
    [Fact]
    public void StartMakesTheLogFindsPluginsAndLoadsTheUISet()
    {
      string dir = CoreFixture.NewPrefDir();
      Core core = CoreFixture.Start(dir);
      Assert.NotEmpty(core.ListInstalledProtocolPlugins());
      Assert.Equal("StandInUI.dll", core.UISet.PluginInfo.PluginName);
      core.Shutdown(null);
      Assert.Contains("Shaim initialization complete.", File.ReadAllText(Path.Combine(dir, "logs", "shaimCore.log")));

      // A malformed Prefs.xml is set aside and made anew (which then names the default UI set, WPF, not loadable here)
      File.WriteAllText(Path.Combine(dir, "Prefs.xml"), "<shaim><Core>");
      // Record.Exception keeps a failure of this second start from failing the test; only the
      // files left in the folder are asserted, and this core is not shut down.
      Record.Exception(() => CoreFixture.Start(dir));
      // The set-aside copy holds the broken text exactly as written, while Prefs.xml itself is
      // written anew with a shaim root.
      Assert.Equal("<shaim><Core>", File.ReadAllText(Path.Combine(dir, "Prefs.xml.malformed")));
      Assert.Contains("<shaim>", File.ReadAllText(Path.Combine(dir, "Prefs.xml")));
    }

    /// <summary>
    /// Single throws unless exactly one installed protocol plug-in is named MsnLib.dll, and again
    /// unless exactly one saved account has this name, so a duplicate name fails the calling test
    /// here.
    /// </summary>
    internal static ShaimAccount NewAccount(Core core, string name, string password, bool autoStart, string protocolPassword, string username = "someone")
    {
      ShaimAccount account = new ShaimAccount(name, password, autoStart);
      ShaimProtocolInfo protocol = new ShaimProtocolInfo(account, username, core.ListInstalledProtocolPlugins().Single(p => p.PluginName == "MsnLib.dll"));
      // An empty old protocol password is passed for the new protocol; once one is stored, a wrong
      // old value throws BadPasswordException, as the next test shows.
      core.ChangeProtocolPassword(protocol, password, "", protocolPassword);
      account.Protocols.Add(protocol);
      core.SaveAccount(account, password);
      return core.GetAccountList().Single(a => a.Name == name);
    }

    [Fact]
    public void AccountsAreSavedListedCheckedAndRemoved()
    {
      Core core = CoreFixture.Start();
      ShaimAccount account = NewAccount(core, "alice", "secret", false, "protopass");
      Assert.Equal("someone", account.Protocols[0].Username);
      // The protocol password is kept encrypted under the account password: decrypting with
      // "secret" gives "protopass" back.
      Assert.Equal("protopass", CryptographicServices.DecryptPassword(account.Protocols[0].Password, "secret"));
      Assert.True(core.IsAccountPasswordValid(account, "secret"));
      Assert.False(core.IsAccountPasswordValid(account, "wrong"));
      // Without autostart the stored account password is not the clear text; the autostart case
      // further down shows the opposite.
      Assert.NotEqual("secret", account.Password);
      Assert.Throws<BadPasswordException>(() => core.RemoveAccount(account, "wrong"));

      core.ChangeAccountPassword(account, "secret", "newsecret");
      Assert.True(core.IsAccountPasswordValid(account, "newsecret"));
      // Changing the account password re-encrypts the protocol password, which now decrypts under
      // "newsecret".
      Assert.Equal("protopass", CryptographicServices.DecryptPassword(account.Protocols[0].Password, "newsecret"));
      // The middle argument must match the current protocol password; "notit" does not, so nothing
      // changes and the exception is thrown.
      Assert.Throws<BadPasswordException>(() => core.ChangeProtocolPassword(account.Protocols[0], "newsecret", "notit", "x"));
      core.ChangeProtocolPassword(account.Protocols[0], "newsecret", "protopass", "x");
      Assert.Equal("x", CryptographicServices.DecryptPassword(account.Protocols[0].Password, "newsecret"));

      // Autostart stores the password in clear; the change is saved
      account.IsAutoStart = true;
      // Changing the password to itself is the step that saves the new IsAutoStart flag; the
      // account is then taken from GetAccountList again before the checks.
      core.ChangeAccountPassword(account, "newsecret", "newsecret");
      account = core.GetAccountList().Single();
      Assert.True(account.IsAutoStart);
      Assert.Equal("newsecret", account.Password);

      core.RemoveAccount(account, "newsecret");
      // Removal with the right password leaves the list empty, as this fresh folder held only this
      // account.
      Assert.Empty(core.GetAccountList());
      core.Shutdown(null);
    }

    [Fact]
    public void PasswordsDifferingOutsideAsciiDifferAndAnOlderPrefsFileStillOpens()
    {
      Core core = CoreFixture.Start();
      ShaimAccount account = NewAccount(core, "bob", "pässwort", false, "protopass");
      // Each pair differs only in a letter outside ASCII (ä against ö), so the checks pass only if
      // those letters still tell the passwords apart.
      Assert.True(core.IsAccountPasswordValid(account, "pässwort"));
      Assert.False(core.IsAccountPasswordValid(account, "pösswort"));
      core.ChangeAccountPassword(account, "pässwort", "ärger");
      Assert.False(core.IsAccountPasswordValid(account, "örger"));
      core.Shutdown(null);

      // Saved before: the account password "secret" as unsalted MD5, the protocol password under the former key
      // derivation, the protocol options as tab-separated text (here fewer fields than MsnLib has options)
      core = CoreFixture.Start(CoreFixture.NewPrefDir("<UISet>StandInUI.dll</UISet><Accounts><Account Name=\"old\" Password=\"Xj8xBh5/Gz3/U7P/Cp7/nG==\" AutoStart=\"No\">"
        + "<Protocol Username=\"someone\" Plugin=\"MsnLib.dll\" Password=\"AY/hbVr08kARNEgCUVb/ScL6b9lshbvyQs2KYqcw1cr=\" IconPath=\"\" CheckEmail=\"No\">127.0.0.1</Protocol></Account></Accounts>"));
      // Single holds because the hand-written Prefs.xml above lists exactly one account.
      account = core.GetAccountList().Single();
      Assert.True(core.IsAccountPasswordValid(account, "secret"));
      Assert.Equal("protopass", CryptographicServices.DecryptPassword(account.Protocols[0].Password, "secret"));
      // Server comes from the single tab-separated field stored; Port has no field in that text
      // yet reads "1863".
      Assert.Equal("127.0.0.1", account.Protocols[0].Options["Server"]);
      Assert.Equal("1863", account.Protocols[0].Options["Port"]);
      core.Shutdown(null);
    }

    [Fact]
    public void NamesWithAnApostropheComeBackAsSaved()
    {
      Core core = CoreFixture.Start();
      // The username and the icon path below carry an apostrophe as well as the account name;
      // autostart is on.
      ShaimAccount account = NewAccount(core, "Bob's", "pw", true, "x", "o'brien");
      account.Protocols[0].ContactIconPath = "/home/o'brien/icon.png";
      core.SaveAccount(account, "pw");
      core.Shutdown(null);
      // A second core on the same folder reads what the first saved before its shutdown.
      core = CoreFixture.Start(core.PrefDir);
      account = core.GetAccountList().Single();
      Assert.Equal("Bob's", account.Name);
      Assert.Equal("o'brien", account.Protocols[0].Username);
      Assert.Equal("/home/o'brien/icon.png", account.Protocols[0].ContactIconPath);
      // Saving the reloaded account must replace its entry rather than add one, so exactly one
      // account stays listed.
      core.SaveAccount(account, "pw");
      Assert.Single(core.GetAccountList());
      core.Shutdown(null);
    }

    [Fact]
    public void StartPassesOverADllInThePluginsFolderThatIsNoAssembly()
    {
      // The junk file goes into the plugins folder beside the assembly that holds Core, under a
      // fresh name; the finally block deletes it even when an assert fails.
      string junk = Path.Combine(Path.GetDirectoryName(typeof(Core).Assembly.Location), "plugins", "native-" + Guid.NewGuid().ToString("N") + ".dll");
      File.WriteAllText(junk, "not a .NET assembly");
      try {
        Core core = CoreFixture.Start();
        // Confirms the core looks for plug-ins in the very folder the junk file was written to, so
        // the start really had to pass over it.
        Assert.Equal(Path.GetDirectoryName(junk), Path.Combine(core.ShaimDir, "plugins"));
        Assert.NotEmpty(core.ListInstalledProtocolPlugins());
        core.Shutdown(null);
      } finally {
        File.Delete(junk);
      }
    }

    [Fact]
    public void SignInLoadsTheProtocolsAndSignOutAllEndsIt()
    {
      Core core = CoreFixture.Start();
      ShaimAccount account = NewAccount(core, "auto", "pw", true, "protopass");
      Assert.True(account.IsAutoStart);
      int changes = 0;
      // Every SignedInChanged raise is counted; a sign-in and a sign-out give at least two, so the
      // check is a lower bound, not an exact number.
      core.SignedInChanged += (s, e) => changes++;
      // A wrong account password throws BadPasswordException; the autostart sign-in that follows
      // still succeeds.
      Assert.Throws<BadPasswordException>(() => core.SignIn(account, "wrong"));
      // Returns true because the only saved account has autostart on; no password is passed here.
      Assert.True(core.SignInAutoStartAccount());
      Assert.Same(account, core.ActiveAccount);
      // Plugin is set once signing in has loaded the protocol.
      Assert.NotNull(account.Protocols[0].Plugin);
      core.SignOutAll();
      Assert.Null(core.ActiveAccount);
      Assert.False(core.IsSignedIn);
      Assert.True(changes >= 2);
      core.Shutdown(null);
    }

    [Fact]
    public void SettingsRoundTripAndAnnounceTheirUpdate()
    {
      Core core = CoreFixture.Start();
      List<string> updates = new List<string>();
      core.PreferencesUpdated += (s, e) => updates.Add(e.Category + "/" + e.Setting);
      core.SaveSetting("Cat", "Flag", true);
      core.SaveSetting("Cat", "Number", 42);
      core.SaveSetting("Cat", "Text", "hello");
      Assert.True(core.LoadSetting("Cat", "Flag", false));
      // Read with a long default, 0L; the int 42 saved is compared as a long.
      Assert.Equal(42, core.LoadSetting("Cat", "Number", 0L));
      Assert.Equal("hello", core.LoadSetting("Cat", "Text", ""));
      Assert.Equal("default", core.LoadSetting("Cat", "Missing", "default"));
      // Three, as only the three settings saved above belong to "Cat".
      Assert.Equal(3, core.LoadAllSettings("Cat").Count);
      // One update per SaveSetting, in call order, each named Category/Setting.
      Assert.Equal(new[] { "Cat/Flag", "Cat/Number", "Cat/Text" }, updates);

      core.SetProxyInfo(ShaimProxyType.Socks5, "proxy.example", 1080, "u", "p");
      Assert.Equal(ShaimProxyType.Socks5, core.GlobalProxySetting.ProxyType);
      Assert.Equal(1080, core.GlobalProxySetting.Port);

      // A functionality plug-in's options, as prompts and back
      ShaimFunctionalityInfo info = core.ListInstalledFunctionalityPlugins().First(f => f.PluginInfo.Config != null);
      var prompts = core.LoadFunctionalitySettings(info);
      Assert.NotEmpty(prompts);
      updates.Clear();
      core.SaveFunctionalitySettings(info, prompts);
      // Saving a plug-in's settings raises a single update for its whole category with an empty
      // setting name, hence the trailing slash.
      Assert.Equal(new[] { info.PluginInfo.Config.PreferenceCategory + "/" }, updates);
      Assert.NotEmpty(core.LoadAllSettings(info.PluginInfo.Config.PreferenceCategory));

      // Prefs.xml changed on disk is read again on request, and each category announced
      string prefs = Path.Combine(core.PrefDir, "Prefs.xml");
      // The edit goes to the file on disk only; the check after ReloadPreferenceFile shows the
      // core read it again.
      File.WriteAllText(prefs, File.ReadAllText(prefs).Replace("hello", "edited"));
      updates.Clear();
      core.ReloadPreferenceFile();
      Assert.Equal("edited", core.LoadSetting("Cat", "Text", ""));
      // Contains rather than Equal, since the reload announces each category, not only "Cat".
      Assert.Contains("Cat/", updates);
      core.Shutdown(null);
    }

    /// <summary>
    /// Appends its tag, so the output shows the order the formatters ran in: "m" through "1" then
    /// "2" gives "m12".
    /// </summary>
    private class Formatter : IMessageFormatter
    {
      private readonly string tag;

      public Formatter(string tag)
      {
        this.tag = tag;
      }

      public string FormatMessage(string message)
      {
        return message + tag;
      }
    }

    [Fact]
    public void FormattersRunInOrderAndShutdownSavesTheContactList()
    {
      Core core = CoreFixture.Start();
      core.Services.RegisterMessageFormatter(new Formatter("1"));
      core.Services.RegisterMessageFormatter(new Formatter("2"));
      // Formatters apply in the order they were registered.
      Assert.Equal("m12", core.Services.FormatMessage("m"));
      core.Shutdown(null);
      // Shutdown sets IsShuttingDown and writes corelist.xml into the preference folder even
      // though no contacts were added.
      Assert.True(core.IsShuttingDown);
      Assert.True(File.Exists(Path.Combine(core.PrefDir, "corelist.xml")));
    }
  }
}
