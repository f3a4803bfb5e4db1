/*
 * Declares what plugins may ask of the core: events about sign-in, the account list, available
 * status, internal events and preference updates; the active account, contact list, services, UI
 * set and folders; settings kept by category and name; installed plugins; account and password
 * management; sign-in and shutdown; and connecting through the global proxy. ICoreController adds
 * reloading the preference file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using renvevio.shaim.Services;

namespace renvevio.shaim
{
  /// <summary>The Shaim core as the plugins see it.  <see cref="Core"/> implements it.</summary>
  public interface ICore
  {
    event EventHandler SignedInChanged;
    event EventHandler AccountListModified;
    event EventHandler<AvailableStatusEventArgs> AvailableStatusChanged;
    event EventHandler<InternalEventArgs> InternalEvent;
    event EventHandler<PreferencesUpdatedEventArgs> PreferencesUpdated;

    ShaimAccount ActiveAccount { get; }
    bool IsSignedIn { get; }
    ContactList ContactList { get; }
    CoreServiceManager Services { get; }
    IUIPlugin UISet { get; }
    ShaimProxyInfo GlobalProxySetting { get; }
    string ShaimDir { get; }
    string PrefDir { get; }
    string LogDir { get; }

    /// <summary>
    /// A registration is tied to a plugin, but UnregisterHandler identifies it by the delegate
    /// alone.
    /// </summary>
    void RegisterHandler(IPlugin plugin, Delegate handler);
    void UnregisterHandler(Delegate handler);
    void RaiseShaimEvent(ShaimEvent evnt);
    void ResumeShaimEvent(ShaimEvent evnt);
    void RaiseInternalEvent(string eventname, params object[] parameters);

    /// <summary>
    /// The two overloads differ in order: a message with params arguments, or an array of lines
    /// with the importance last.
    /// </summary>
    void LogMessage(IPlugin plugin, ShaimLogLevel importance, string message, params object[] args);
    void LogMessage(IPlugin plugin, string[] loglines, ShaimLogLevel importance);

    /// <summary>
    /// The overload is chosen by the type of the default argument, so a default of 0 picks the long
    /// one and "" the string one.
    /// </summary>
    bool LoadSetting(string category, string setting, bool defaultSetting);
    long LoadSetting(string category, string setting, long defaultSetting);
    string LoadSetting(string category, string setting, string defaultSetting);
    void SaveSetting(string category, string setting, bool value);
    void SaveSetting(string category, string setting, long value);
    void SaveSetting(string category, string setting, string value);
    Dictionary<string, string> LoadAllSettings(string category);
    ReadOnlyCollection<ShaimConfigPrompt> LoadProtocolSettings(ShaimProtocolInfo protocol);
    ReadOnlyCollection<ShaimConfigPrompt> LoadDefaultProtocolSettings(ShaimProtocolPluginInfo protocol);
    ReadOnlyCollection<ShaimConfigPrompt> LoadFunctionalitySettings(ShaimFunctionalityInfo plugin);
    void SaveFunctionalitySettings(ShaimFunctionalityInfo functionality, ReadOnlyCollection<ShaimConfigPrompt> settings);
    void SetProxyInfo(ShaimProxyType proxytype, string server, int port, string username, string password);

    ShaimPluginInfo FindPluginInfoByCaller();
    ReadOnlyCollection<ShaimProtocolPluginInfo> ListInstalledProtocolPlugins();
    ReadOnlyCollection<ShaimFunctionalityInfo> ListInstalledFunctionalityPlugins();
    IFunctionalityPlugin LoadFunctionalityPlugin(ShaimFunctionalityInfo info);

    ReadOnlyCollection<ShaimAccount> GetAccountList();
    /// <summary>
    /// The account methods that change or remove stored data take the account password alongside
    /// the account.
    /// </summary>
    void SaveAccount(ShaimAccount account, string accountPassword);
    void SaveAccountInformation(ShaimAccount account);
    void RemoveAccount(ShaimAccount account, string accountPassword);
    bool IsAccountPasswordValid(ShaimAccount account, string password);
    void ChangeAccountPassword(ShaimAccount account, string oldPassword, string newPassword);
    /// <summary>
    /// Needs the account password as well as the protocol's old and new passwords.
    /// </summary>
    void ChangeProtocolPassword(ShaimProtocolInfo protocol, string accountPassword, string oldProtocolPassword, string newProtocolPassword);
    void SignIn(ShaimAccount account, string password);
    void SignOutAll();
    void Shutdown(string message);

    /// <summary>
    /// The callback is an untyped Delegate, so its signature is not checked at compile time.
    /// </summary>
    void ConnectThroughGlobalProxy(string host, int port, Delegate callback);
  }

  /// <summary>The controlling side of the core (used by remote control plugins).</summary>
  public interface ICoreController
  {
    void ReloadPreferenceFile();
  }
}
