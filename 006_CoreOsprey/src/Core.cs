/*
 * Holds the application-wide core as one shared instance. It loads settings from a Prefs.xml
 * document, reads plugin assemblies' attributes without running their code, keeps user accounts
 * and their protocol entries in that document, and routes events between plugins. Start runs a
 * fixed sequence: parse the command line (which prepares directories, settings and the logger),
 * read plugin metadata, attach the core's own handlers, load proxy settings, load the UI set and
 * startup plugins, then hand control to the UI's initialization. Events travel through two ordered
 * handler chains, one for incoming and one for outgoing event types, each keyed by the event
 * type's hash code; plugins are placed in those chains by kind and placement. The settings
 * document is shared state: account methods lock on the document while setting methods lock on the
 * core, and most writes save the file at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;

using RJH.CommandLineHelper;

using renvevio.shaim.Services;
using renvevio.shaim.Utilities;

namespace renvevio.shaim
{
  public partial class Core : ApplicationContext, ICore, ICoreController
  {
    private const string UIPluginPathFormat = "{0}{2}plugins{2}ui{2}{1}";
    private const string DEFAULTUISET = "DefaultUI.dll";
    /// <summary>
    /// Each log entry starts with this line: {0} the local time, {1} the source from GetLogHeader,
    /// {2} the log level; the message lines follow, each indented by a tab.
    /// </summary>
    private const string LOGENTRYHEADER = "[{0}] {1} ({2}):";
    /// <summary>
    /// XPath of the element holding one Account child per account; SaveAccount creates the Core and
    /// Accounts elements when they are absent.
    /// </summary>
    private const string ACCOUNTS = "/shaim/Core/Accounts";
    /// <summary>
    /// Used both as the category name for core settings and as the log source label when a null
    /// plugin logs.
    /// </summary>
    private const string CORESETTINGS = "Core";

    /// <summary>
    /// Set by the constructor itself, so whichever Core is built last is what the static accessors
    /// return.
    /// </summary>
    private static Core shaimCoreInstance;
    /// <summary>
    /// Static because FindString is static; it is only set once a Core has been constructed.
    /// </summary>
    private static ResourceManager stringTable;

    /// <summary>
    /// Cached account list; GetAccountList fills it lazily and OnAccountListModified rebuilds it
    /// after each save, removal or reload.
    /// </summary>
    private ReadOnlyCollection<ShaimAccount> accountList;
    private bool hasLoggerBeenInitialized;
    private ShaimAccount activeAccount;
    /// <summary>
    /// Filled by LoadAllPluginInfo with one entry per functionality plugin found; null until then.
    /// </summary>
    private ReadOnlyCollection<ShaimFunctionalityInfo> functionalityPlugins;
    private bool isShuttingDown;
    private ContactList _contactlist;
    /// <summary>
    /// Console output (when requested) plus the shaimCore.log writer; null until InitializeLogger
    /// runs, and LogMessage drops everything while it is null.
    /// </summary>
    private List<TextWriter> logStreams;
    private ShaimLogLevel logLevel;
    private string shaimDir;
    private string settingsDocumentLocation;
    private ShaimProxyInfo _proxyinfo;
    /// <summary>
    /// Set by LoadUISet; UnloadUISet disposes it but leaves the reference in place.
    /// </summary>
    private IUIPlugin _uiset;
    /// <summary>
    /// Filled from the command line by the parser in ParseCommandLine; supplies PrefDir, LogDir and
    /// the console-logging switch.
    /// </summary>
    private readonly CoreParameters coreParameters;

    /// <summary>
    /// Keyed by the full file path of each plugin assembly found under the plugins directory;
    /// PluginInfoCache exposes this same dictionary.
    /// </summary>
    private readonly Dictionary<string, ShaimPluginInfo> pluginInfoDictionary = new Dictionary<string, ShaimPluginInfo>();
    /// <summary>
    /// Maps the hash code of an incoming event type to its handlers in call order;
    /// RegisterIncomingEvent decides each handler's position.
    /// </summary>
    private readonly SortedList<int, List<PluginHandler>> incomingEvents = new SortedList<int, List<PluginHandler>>();
    /// <summary>
    /// Same structure for outgoing event types, filled by RegisterOutgoingEvent.
    /// </summary>
    private readonly SortedList<int, List<PluginHandler>> outgoingEvents = new SortedList<int, List<PluginHandler>>();
    private readonly CoreServiceManager serviceManager = new CoreServiceManager();
    /// <summary>
    /// In-memory copy of Prefs.xml; the setting and account methods read and write this one
    /// document and save it to settingsDocumentLocation.
    /// </summary>
    private readonly XmlDocument settingsDocument = new XmlDocument();

    /// <summary>
    /// Registers itself as the shared instance before anything else and runs Start only when
    /// autoStart is true; the static accessors pass false, so a core they create has no settings,
    /// plugins or logger until Start is called.
    /// </summary>
    internal Core(bool autoStart)
    {
      shaimCoreInstance = this;
      coreParameters = new CoreParameters(this);
      // Localized messages come from the CoreStrings resources embedded in this assembly.
      stringTable = new ResourceManager("renvevio.shaim.CoreStrings", this.GetType().Assembly);
      if (autoStart) {
        Start();
      }
    }

    public ReadOnlyCollection<ShaimAccount> GetAccountList()
    {
      // Built on first request from the settings document; later document changes appear here only
      // after OnAccountListModified rebuilds the cache.
      if (accountList == null) {
        accountList = RegenerateAccountList();
      }
      return accountList;
    }

    /// <summary>
    /// Reads each Account element under ACCOUNTS into a ShaimAccount with its protocols, status
    /// messages and user info, holding the document lock while reading.
    /// </summary>
    private ReadOnlyCollection<ShaimAccount> RegenerateAccountList()
    {
      List<ShaimAccount> accounts = new List<ShaimAccount>();

      lock (settingsDocument) {
        XmlNode accountsNode = settingsDocument.SelectSingleNode(ACCOUNTS);
        // At most one account starts automatically: once one is marked, every later AutoStart
        // attribute is read as false, whatever it says.
        bool autoStarted = false;
        if (accountsNode != null) {
          foreach (XmlNode accountNode in accountsNode.ChildNodes) {
            // A missing required attribute (the account's Name or Password, a status message's
            // Name, or any attribute ReadProtocolInfo reads) makes the indexer return null and the
            // .Value access throw, which drops this whole account.
            try {
              ShaimAccount account = new ShaimAccount(this);
              // SaveAccount stores apostrophes as the text &#39; so the single-quoted XPath
              // lookups match; this turns them back, so "Bob&#39;s" becomes "Bob's".
              account.Name = accountNode.Attributes["Name"].Value.Replace("&#39;", "'");
              // The account password is kept as Base64 of its UTF-8 bytes, the same encoding
              // SaveAccount writes.
              account.Password = Encoding.UTF8.GetString(Convert.FromBase64String(accountNode.Attributes["Password"].Value));
              XmlNode autoStartAttribute = accountNode.Attributes.GetNamedItem("AutoStart");
              if (autoStartAttribute != null) {
                if (autoStarted) {
                  account.IsAutoStart = false;
                } else {
                  // Compared ignoring case, so the "Yes" that SaveAccount writes counts as true;
                  // any other value means false.
                  account.IsAutoStart = autoStartAttribute.Value.Equals("yes", StringComparison.InvariantCultureIgnoreCase);
                  autoStarted = account.IsAutoStart;
                }
              }

              foreach (XmlNode accountChildNode in accountNode.ChildNodes) {
                if (accountChildNode.Name.Equals("Protocol", StringComparison.InvariantCulture)) {
                  ShaimProtocolInfo protocol = ReadProtocolInfo(account, accountChildNode);
                  // A null result means the protocol's plugin is not installed; that protocol is
                  // left out while the account itself still loads.
                  if (protocol != null) {
                    account.Protocols.Add(protocol);
                  }
                } else if (accountChildNode.Name.Equals("StatusMessage", StringComparison.InvariantCulture)) {
                  // Status message name and extra
                  ShaimStatusMessage msg = new ShaimStatusMessage();
                  msg.Name = accountChildNode.Attributes["Name"].Value;
                  XmlNode valueNode = accountChildNode.Attributes.GetNamedItem("Extra");
                  if (valueNode != null) {
                    // Extras are stored joined by colons, so "away:idle" becomes two entries; an
                    // empty attribute gives a single empty entry.
                    string[] extras = valueNode.Value.Split(new char[] { ':' });
                    foreach (string extra in extras) {
                      msg.Extra.Add(extra);
                    }
                  }
                  // Status message message
                  msg.Message = accountChildNode.InnerXml;

                  // Status messages keep their file order.
                  account.StatusMessages.Add(msg);
                } else if (accountChildNode.Name.Equals("UserInfo", StringComparison.InvariantCulture)) {
                  // InnerXml keeps any markup inside the element rather than only its text.
                  account.UserInfo = accountChildNode.InnerXml;
                }
              }

              accounts.Add(account);
            } catch (NullReferenceException) {
              // Ignore this account
            }
          }
        }
      }

      // Callers get a read-only view; accounts change through SaveAccount and RemoveAccount.
      return new ReadOnlyCollection<ShaimAccount>(accounts);
    }

    /// <summary>
    /// Builds one protocol entry from a Protocol element, or returns null when the Plugin attribute
    /// names no installed protocol plugin; missing attributes throw NullReferenceException, which
    /// RegenerateAccountList handles by skipping the account.
    /// </summary>
    private ShaimProtocolInfo ReadProtocolInfo(ShaimAccount parent, XmlNode protocolnode)
    {
      // The Plugin attribute holds only the assembly's file name, matched by
      // FindPluginInfoByShortName against the file names of cached plugin paths; the as-cast also
      // yields null when that file is a UI or functionality plugin.
      ShaimProtocolInfo info = new ShaimProtocolInfo(parent, protocolnode.Attributes["Username"].Value.Replace("&#39;", "'"), FindPluginInfoByShortName(protocolnode.Attributes["Plugin"].Value) as ShaimProtocolPluginInfo);

      if (info.PluginInfo == null) {
        return null;
      }

      // The protocol password is read exactly as stored, with no Base64 step, unlike the account
      // password.
      info.Password = protocolnode.Attributes["Password"].Value;
      // Lower-cased before comparing, so "Yes" and "YES" both count as true.
      info.CheckEmail = protocolnode.Attributes["CheckEmail"].Value.ToLower(CultureInfo.InvariantCulture) == "yes";
      info.ContactIconPath = protocolnode.Attributes["IconPath"].Value.Replace("&#39;", "'");

      // Plugins with no configuration object keep an empty Options set.
      if (info.PluginInfo.Config == null) {
        return info;
      }

      string[] legacyProtocolInfo = null;

      // grab the node that stores the prefs
      if (protocolnode.FirstChild is XmlText && !string.IsNullOrEmpty(protocolnode.InnerText)) {
        // Older files kept option values as tab-separated text directly inside the Protocol
        // element; values map to options by position.
        legacyProtocolInfo = protocolnode.InnerText.Split(new char[] { '\t' });
      }

      // Load configuration
      for (int i = 0; i < info.PluginInfo.Config.ConfigurationOptions.Count; i++) {
        ShaimPluginOption conf = info.PluginInfo.Config.ConfigurationOptions[i];
        // Example: text "a\tb" with three options gives the first two options "a" and "b"; the
        // third, past the end of the legacy array, falls back to its child element or its default.
        if (legacyProtocolInfo != null && i < legacyProtocolInfo.Length) {
          // Handle legacy data transparently
          info.Options[conf.PreferenceKey] = legacyProtocolInfo[i];
        } else {
          // Newer files hold each option as a child element named by its preference key, as
          // WriteProtocolInfo writes them.
          XmlNode o = protocolnode.SelectSingleNode(conf.PreferenceKey);
          if (o != null) {
            info.Options[conf.PreferenceKey] = o.InnerText;
          } else {
            // Missing options get the plugin's default as text, so every configured key ends up
            // present in Options.
            info.Options[conf.PreferenceKey] = ShaimPluginOption.DefaultValueToString(conf.DefaultValue);
          }
        }
      }
      return info;
    }

    /// <summary>
    /// Rewrites only the StatusMessage and UserInfo children of an existing Account element and
    /// does not save the file; SaveAccount calls it before saving. The Account element must already
    /// exist.
    /// </summary>
    public void SaveAccountInformation(ShaimAccount account)
    {
      // The name is escaped the same way SaveAccount writes it, so an apostrophe can't end the
      // single-quoted XPath literal.
      string path = ACCOUNTS + "/Account[@Name='" + EscapeAttribute(account.Name) + "']";

      lock (settingsDocument) {
        XmlNode accountNode = settingsDocument.SelectSingleNode(path);
        // Nodes are collected first and removed in a second loop, since removing children while
        // enumerating ChildNodes would disturb the enumeration.
        List<XmlNode> statusMessagesOrUserInfoNodes = new List<XmlNode>();
        foreach (XmlNode node in accountNode.ChildNodes) {
          if (node.Name == "StatusMessage" || node.Name == "UserInfo") {
            statusMessagesOrUserInfoNodes.Add(node);
          }
        }
        foreach (XmlNode node in statusMessagesOrUserInfoNodes) {
          accountNode.RemoveChild(node);
        }
        foreach (ShaimStatusMessage statusMessage in account.StatusMessages) {
          XmlNode newStatusMessage = settingsDocument.CreateNode(XmlNodeType.Element, "StatusMessage", settingsDocument.NamespaceURI);
          // InnerXml parses the message as markup, matching how RegenerateAccountList reads it
          // back with InnerXml.
          newStatusMessage.InnerXml = statusMessage.Message;
          StringBuilder extraFields = new StringBuilder();
          foreach (string extraField in statusMessage.Extra) {
            // Joined with colons to match the split in RegenerateAccountList; extras {"a","b"}
            // give "a:b:", and the next step trims the trailing colon to "a:b".
            extraFields.Append(extraField + ":");
          }
          if (extraFields.Length > 0) {
            extraFields.Remove(extraFields.Length - 1, 1);
          }
          WriteAttributeValue(newStatusMessage, "Extra", extraFields.ToString());
          WriteAttributeValue(newStatusMessage, "Name", statusMessage.Name);
          accountNode.AppendChild(newStatusMessage);
        }
        // A UserInfo element is written only when there is something to store.
        if (!string.IsNullOrEmpty(account.UserInfo)) {
          XmlNode newUserInfo = settingsDocument.CreateNode(XmlNodeType.Element, "UserInfo", settingsDocument.NamespaceURI);
          newUserInfo.InnerXml = account.UserInfo;
          accountNode.AppendChild(newUserInfo);
        }
      }
    }

    /// <summary>
    /// Writes the whole account (attributes, protocols, status messages, user info) into the
    /// settings document, saves the file, then rebuilds the cached list and raises
    /// AccountListModified. The password must validate against the account's current stored
    /// password.
    /// </summary>
    public void SaveAccount(ShaimAccount account, string accountPassword)
    {
      if (!IsAccountPasswordValid(account, accountPassword)) {
        throw new BadPasswordException();
      }

      lock (settingsDocument) {
        XmlNode shaimnode = settingsDocument.SelectSingleNode ("/shaim");
        if (shaimnode == null) {
          // Without a shaim root element nothing is written and no event is raised.
          return;
        }

        XmlNode accountsNode = settingsDocument.SelectSingleNode (ACCOUNTS);
        if (accountsNode == null) {
          XmlNode coreNode = settingsDocument.SelectSingleNode ("/shaim/" + CORESETTINGS);
          if (coreNode == null) {
            coreNode = settingsDocument.CreateNode (XmlNodeType.Element, CORESETTINGS, settingsDocument.NamespaceURI);
            shaimnode.AppendChild (coreNode);
          }

          accountsNode = settingsDocument.CreateNode (XmlNodeType.Element, "Accounts", settingsDocument.NamespaceURI);
          coreNode.AppendChild (accountsNode);
        }

        // An existing Account element is reused in place, keeping its position in the file; a new
        // account is appended.
        XmlNode accountNode = accountsNode.SelectSingleNode ("Account[@Name='" + EscapeAttribute (account.Name) + "']");
        if (accountNode == null) {
          accountNode = settingsDocument.CreateNode (XmlNodeType.Element, "Account", settingsDocument.NamespaceURI);
          accountsNode.AppendChild (accountNode);
        }
        // RemoveAll clears both attributes and children, so everything below is rewritten from the
        // account object.
        accountNode.RemoveAll ();
        WriteAttributeValue (accountNode, "Name", EscapeAttribute (account.Name));
        WriteAttributeValue (accountNode, "Password", Convert.ToBase64String (Encoding.UTF8.GetBytes (account.Password)));
        // Written as "Yes" or "No"; RegenerateAccountList reads it ignoring case.
        WriteAttributeValue (accountNode, "AutoStart", account.IsAutoStart ? "Yes" : "No");

        foreach (ShaimProtocolInfo protocol in account.Protocols) {
          XmlNode protocolNode = settingsDocument.CreateNode (XmlNodeType.Element, "Protocol", settingsDocument.NamespaceURI);
          // Protocols added without an owner are tied to this account before they are written.
          if (protocol.Parent == null) {
            protocol.Parent = account;
          }
          WriteProtocolInfo (protocolNode, protocol);
          accountNode.AppendChild (protocolNode);
        }

        // Runs while the lock is still held and after the Account element exists, so status
        // messages and user info go in before the single save below.
        SaveAccountInformation (account);

        settingsDocument.Save(settingsDocumentLocation);
      }

      // Called outside the lock; OnAccountListModified takes it again through
      // RegenerateAccountList.
      OnAccountListModified();
    }

    private void OnAccountListModified()
    {
      // Rebuilt from the document rather than patched, so the cache mirrors what was just saved
      // before subscribers are told.
      accountList = RegenerateAccountList();
      if (AccountListModified != null) {
        AccountListModified(this, new EventArgs());
      }
    }

    /// <summary>
    /// Replaces the Protocol element's content: five attributes, then one child element per option,
    /// named by its key and holding the value as text.
    /// </summary>
    private static void WriteProtocolInfo(XmlNode protocolnode, ShaimProtocolInfo info)
    {
      protocolnode.RemoveAll();
      WriteAttributeValue(protocolnode, "Username", EscapeAttribute(info.Username));
      WriteAttributeValue(protocolnode, "Plugin", info.PluginInfo.PluginName);
      WriteAttributeValue(protocolnode, "Password", info.Password);
      WriteAttributeValue(protocolnode, "IconPath", EscapeAttribute(info.ContactIconPath));
      WriteAttributeValue(protocolnode, "CheckEmail", info.CheckEmail ? "Yes" : "No");
      foreach (KeyValuePair<string, string> pair in info.Options) {
        // Option keys become element names, so each key must be a valid XML name; ReadProtocolInfo
        // finds them again with SelectSingleNode on the same key.
        XmlNode node = protocolnode.OwnerDocument.CreateNode(XmlNodeType.Element, pair.Key, protocolnode.OwnerDocument.NamespaceURI);
        node.InnerText = pair.Value;
        protocolnode.AppendChild(node);
      }
    }

    /// <summary>
    /// Sets an attribute on node, creating it first when absent, so it serves both new and existing
    /// elements.
    /// </summary>
    private static void WriteAttributeValue(XmlNode node, string attributename, string value)
    {
      XmlAttribute attribute = node.Attributes[attributename];
      if (attribute == null) {
        attribute = node.OwnerDocument.CreateAttribute(attributename);
        node.Attributes.SetNamedItem(attribute);
      }

      attribute.Value = value;
    }

    /// <summary>
    /// Deletes the matching Account element and saves the file; when there is no Accounts element
    /// or no such account, nothing changes and no event is raised.
    /// </summary>
    public void RemoveAccount(ShaimAccount account, string accountPassword)
    {
      if (account == null) {
        throw new ArgumentNullException("account");
      }

      if (!IsAccountPasswordValid(account, accountPassword)) {
        throw new BadPasswordException();
      }

      bool changes = false;

      lock (settingsDocument) {
        XmlNode accountsNode = settingsDocument.SelectSingleNode(ACCOUNTS);
        if (accountsNode == null) {
          return;
        }

        XmlNode accountNode = accountsNode.SelectSingleNode("Account[@Name='" + EscapeAttribute(account.Name) + "']");
        if (accountNode != null) {
          accountsNode.RemoveChild(accountNode);

          // The file is saved only when something was removed.
          settingsDocument.Save(settingsDocumentLocation);
          changes = true;
        }
      }

      // Raised after leaving the lock, since OnAccountListModified locks the document again.
      if (changes) {
        OnAccountListModified();
      }
    }

    /// <summary>
    /// Checks a password against the account's stored form: autostart accounts keep the plain
    /// password, others a hash, and an unsalted MD5 form is still accepted.
    /// </summary>
    public bool IsAccountPasswordValid(ShaimAccount account, string password)
    {
      if (account == null) {
        throw new ArgumentNullException("account");
      }

      // For autostart accounts this value is used unchanged, so the check is a plain string
      // comparison with the stored password.
      string rightpassword = password;

      if (!account.IsAutoStart) {
        // The current hashed form, as written by ChangeAccountPassword through HashPassword.
        if (CryptographicServices.IsPasswordHash(account.Password, password)) {
          return true;
        }
        // A Prefs.xml saved before salted hashes holds the unsalted MD5 form
        using (MD5 enc = MD5.Create()) {
          // The hash bytes are turned into a string through ASCII decoding, so it only equals a
          // stored value produced the same way.
          rightpassword = Encoding.ASCII.GetString(enc.ComputeHash(Encoding.ASCII.GetBytes(password)));
        }
      }

      // The stored password and the candidate must match exactly.
      return account.Password == rightpassword;
    }

    /// <summary>
    /// Validates the old password, re-encrypts every protocol password under the new one, stores
    /// the new password in the form its autostart setting requires, and saves the account.
    /// </summary>
    public void ChangeAccountPassword(ShaimAccount account, string oldPassword, string newPassword)
    {
      // Validate the current password, which is still stored in the form of the former autostart setting
      // where that setting has just changed.
      bool valid = IsAccountPasswordValid(account, oldPassword);
      if (!valid) {
        // Flipped and then flipped back, so the account's setting is unchanged whichever way the
        // second check goes.
        account.IsAutoStart = !account.IsAutoStart;
        valid = IsAccountPasswordValid(account, oldPassword);
        account.IsAutoStart = !account.IsAutoStart;
      }
      if (!valid) {
        throw new BadPasswordException();
      }

      // Is the new password identical to the old one?  If so, skip changing the protocol passwords.
      if (oldPassword != newPassword) {
        // First, re-encrypt all of the protocol passwords that are stored locally.
        foreach (ShaimProtocolInfo proto in account.Protocols) {
          // Each protocol password is decrypted with the old account password and encrypted with
          // the new one; skipped when the two are equal.
          string protoPassword = CryptographicServices.DecryptPassword(proto.Password, oldPassword);
          proto.Password = CryptographicServices.EncryptPassword(protoPassword, newPassword);
        }
      }

      // Finally, set the new password.
      if (account.IsAutoStart) {
        // Autostart accounts keep the plain password so SignInAutoStartAccount can pass it to
        // SignIn without asking the user.
        account.Password = newPassword;
      } else {
        account.Password = CryptographicServices.HashPassword(newPassword);
      }
      // Password must be set before this call, because SaveAccount validates newPassword against
      // the stored form just written.
      SaveAccount(account, newPassword);
    }

    /// <summary>
    /// Replaces one protocol's stored password after checking both the account password and the old
    /// protocol password; only the object changes, so the caller must save the account to keep it.
    /// </summary>
    public void ChangeProtocolPassword(ShaimProtocolInfo protocol, string accountPassword, string oldProtocolPassword, string newProtocolPassword)
    {
      if (protocol == null) {
        throw new ArgumentNullException("protocol");
      }

      ShaimAccount parentAccount = protocol.Parent;
      // A protocol with no parent account skips the account check; the decrypt-and-compare below
      // still requires the right old password.
      if (parentAccount != null) {
        if (!IsAccountPasswordValid(parentAccount, accountPassword)) {
          throw new BadPasswordException();
        }
      }

      // Decrypting with the account password and comparing to oldProtocolPassword proves the
      // caller knows the current protocol password.
      string currentProtocolPassword = CryptographicServices.DecryptPassword(protocol.Password, accountPassword);
      if (currentProtocolPassword != oldProtocolPassword) {
        throw new BadPasswordException();
      }

      protocol.Password = CryptographicServices.EncryptPassword(newProtocolPassword, accountPassword);
    }

    /// <summary>
    /// Replaces each apostrophe with the text &amp;#39; so names can sit inside single-quoted XPath
    /// literals; null and empty both give "".
    /// </summary>
    private static string EscapeAttribute(string attribute)
    {
      if (string.IsNullOrEmpty(attribute)) {
        return "";
      } else {
        return attribute.Replace("'", "&#39;");
      }
    }

    /// <summary>
    /// Tells subscribers the available status message changed; does nothing without subscribers.
    /// </summary>
    protected internal void OnAvailableStatusChanged(ShaimStatusMessage message)
    {
      if (AvailableStatusChanged != null) {
        AvailableStatusChanged(this, new AvailableStatusEventArgs(message));
      }
    }

    /// <summary>A <see cref="ContactList"/> object represented all of the ACTUAL contacts on all
    ///   of the different plugins.
    /// </summary>
    public ContactList ContactList
    {
      get
      {
        // Created on first use; InitializeSettings touches it to set its serialization path, so it
        // exists once Start has run.
        if (_contactlist == null) {
          _contactlist = new ContactList(this);
        }
        return _contactlist;
      }
    }
    #region Singleton
    /// <summary>This method is used to create a singleton instance of
    /// <see cref="Core"/> and pass back that instance.</summary>
    /// <returns>A singleton instance of <see cref="Core"/>.</returns>
    public static ICore GetCoreInstance()
    {
      // Creates a core without starting it when none exists; all three accessors share the same
      // field and return the same object.
      if (shaimCoreInstance == null) {
        shaimCoreInstance = new Core(false);
      }
      return shaimCoreInstance;
    }


    /// <summary>This method is used to create a singleton instance of
    /// <see cref="Core"/> and pass back that instance.</summary>
    /// <returns>A singleton instance of <see cref="Core"/>.</returns>
    internal static Core GetRawCore()
    {
      // Same instance as GetCoreInstance, typed as Core for internal callers.
      if (shaimCoreInstance == null) {
        shaimCoreInstance = new Core(false);
      }
      return shaimCoreInstance;
    }

    /// <summary>This method is used to create a singleton instance of
    /// <see cref="Core"/> and pass back that instance.</summary>
    /// <returns>A singleton instance of <see cref="Core"/>.</returns>
    public static ICoreController GetCoreControllerInstance()
    {
      // Same instance, typed for callers that control startup and shutdown.
      if (shaimCoreInstance == null) {
        shaimCoreInstance = new Core(false);
      }
      return shaimCoreInstance;
    }
    #endregion

    #region Notification Methods

    /// <summary>This method is used to register a handler for both incoming
    /// and outgoing, Lite and Heavy <see cref="ShaimEvent">Shaim events</see>.</summary>
    /// <param name="plugin">The plugin that will receive notification when
    /// specific <c>ShaimEvent</c>s occur.  May be null if the handler
    /// is a plugin handler.</param>
    /// <param name="handler">The handler for specific events.  Must match the
    /// <c>ShaimEvent</c>'s handler signature.  May be null if the handler is a
    /// plugin handler.</param>
    /// <exception cref="System.ArgumentNullException">The delegate is null.</exception>
    public void RegisterHandler(IPlugin plugin, Delegate handler)
    {
      // Both arguments are required here; core handlers go through RegisterCoreHandler instead,
      // which passes a null plugin.
      if (plugin == null) {
        throw new ArgumentNullException("plugin", FindString("argumentNullException"));
      }

      if (handler == null) {
        throw new ArgumentNullException("handler", FindString("argumentNullException"));
      }

      // An instance of the handler's first parameter type is built only to test which event family
      // it belongs to, so every event type needs a public parameterless constructor; handlers for
      // other types are logged and not registered.
      object o = Activator.CreateInstance(handler.Method.GetParameters()[0].ParameterType);
      if (o is ShaimIncomingEvent) {
        RegisterIncomingEvent(plugin, handler);
      } else if (o is ShaimOutgoingEvent) {
        RegisterOutgoingEvent(plugin, handler);
      } else {
        LogMessage(null, ShaimLogLevel.Warning, stringTable.GetString("pluginRegisterHandlerBadType"), handler.GetType());
      }
    }

    /// <summary>This method is used to unregister a handler for both incoming
    /// and outgoing, Lite and Heavy <see cref="ShaimEvent">Shaim events.</see></summary>
    /// <param name="handler">The handler for specific events.  Must match the
    /// <c>ShaimEvent</c>'s handler signature.</param>
    /// <exception cref="System.ArgumentNullException">The delegate is null.</exception>
    public void UnregisterHandler(Delegate handler)
    {
      if (handler == null) {
        throw new ArgumentNullException("handler", FindString("argumentNullException"));
      }

      // Same type test as RegisterHandler; a handler of any other type is ignored without a
      // message.
      object o = Activator.CreateInstance(handler.Method.GetParameters()[0].ParameterType);
      if (o is ShaimIncomingEvent) {
        UnregisterIncomingEvent(handler);
      } else if (o is ShaimOutgoingEvent) {
        UnregisterOutgoingEvent(handler);
      }
    }

    /// <summary>
    /// Registers the core's own handlers with no plugin, which inserts them at index 0 of their
    /// chain.
    /// </summary>
    private void RegisterCoreHandler(Delegate handler)
    {
      object o = Activator.CreateInstance(handler.Method.GetParameters()[0].ParameterType);
      if (o is ShaimIncomingEvent) {
        RegisterIncomingEvent(null, handler);
      } else if (o is ShaimOutgoingEvent) {
        RegisterOutgoingEvent(null, handler);
      } else {
        LogMessage(null, ShaimLogLevel.Warning, stringTable.GetString("pluginRegisterHandlerBadType"), handler.GetType());
      }
    }

    private void RegisterIncomingEvent(IPlugin plugin, Delegate handler)
    {
      if (handler == null) {
        return;
      }

      // The chain key is the hash code of the event type; RaiseShaimEvent and ResumeShaimEvent
      // look up the same key from the raised event's type.
      int eventHashCode = handler.Method.GetParameters()[0].ParameterType.GetHashCode();
      if (!incomingEvents.ContainsKey(eventHashCode)) {
        incomingEvents[eventHashCode] = new List<PluginHandler>();
      }

      // Placement traced for a chain [FirstAfterSource A, Any B, UI C]: a FirstAfterSource plugin
      // goes to index 0; an Any plugin skips A and lands at 1; a FirstBeforeEndpoint plugin skips
      // A and B and lands at 2, just before C; a UI plugin is appended at the end; any other
      // plugin kind stays at 0.
      int index = 0;
      if (plugin == null) {
        // This is a core plugin; place it absolutely first in the Hook chain
        index = 0;
      } else if (plugin is IUIPlugin) {
        // UI plugins are the only things that ever respond to incoming
        index = incomingEvents[eventHashCode].Count;
      } else if (plugin is IFunctionalityPlugin) {
        IFunctionalityPlugin func = plugin as IFunctionalityPlugin;
        if (func.Placement == FunctionalityPluginPriority.FirstAfterSource) {
          // The plugin wants to be first after the source, which means it gets inserted at the top of the chain
          index = 0;
        } else if (func.Placement == FunctionalityPluginPriority.Any) {
          // Loop forward past anything that wants to be first after source
          while (index < incomingEvents[eventHashCode].Count && incomingEvents[eventHashCode][index].Plugin is IFunctionalityPlugin &&
            (incomingEvents[eventHashCode][index].Plugin as IFunctionalityPlugin).Placement == FunctionalityPluginPriority.FirstAfterSource) {
            // Stops at the first entry that isn't a FirstAfterSource functionality plugin.
            index++;
          }
        } else if (func.Placement == FunctionalityPluginPriority.FirstBeforeEndpoint) {
          // Like FirstAfterSource, except that anything that wants to be Any can be passed here does not belong
          while (index < incomingEvents[eventHashCode].Count && incomingEvents[eventHashCode][index].Plugin is IFunctionalityPlugin &&
              ((incomingEvents[eventHashCode][index].Plugin as IFunctionalityPlugin).Placement == FunctionalityPluginPriority.FirstAfterSource ||
              (incomingEvents[eventHashCode][index].Plugin as IFunctionalityPlugin).Placement == FunctionalityPluginPriority.Any)) {
            // Stops at the first entry that is neither a FirstAfterSource nor an Any functionality
            // plugin.
            index++;
          }
        }
      }

      // Inserting at an index equal to Count appends, so the endpoint position works on any list
      // length, including an empty one.
      incomingEvents[eventHashCode].Insert(index, new PluginHandler(plugin, handler));
    }

    /// <summary>
    /// Removes the first entry whose delegate equals handler; delegates compare equal when they
    /// share method and target, so a newly built delegate for the same method also matches.
    /// </summary>
    private void UnregisterIncomingEvent(Delegate handler)
    {
      if (handler == null) {
        return;
      }

      int eventHashCode = handler.Method.GetParameters()[0].ParameterType.GetHashCode();
      if (incomingEvents.ContainsKey(eventHashCode)) {
        // `foreach' doesn't allow for removing an item from the list you're iterating over,
        // so I track the one to remove in a separate variable
        PluginHandler pair = new PluginHandler(null, null);
        foreach (PluginHandler p in incomingEvents[eventHashCode]) {
          if (p.Handler == handler) {
            pair = p;
            break;
          }
        }

        // A null Handler means nothing matched; PluginHandler is a struct, so Remove finds the
        // entry by comparing both of its fields.
        if (pair.Handler != null) {
          incomingEvents[eventHashCode].Remove(pair);
        }
      }
    }

    /// <summary>
    /// Mirrors RegisterIncomingEvent, except that protocol plugins, the endpoints of outgoing
    /// events, are appended last while UI plugins stay at index 0.
    /// </summary>
    private void RegisterOutgoingEvent(IPlugin plugin, Delegate handler)
    {
      if (handler == null) {
        return;
      }

      int eventHashCode = handler.Method.GetParameters()[0].ParameterType.GetHashCode();
      if (!outgoingEvents.ContainsKey(eventHashCode)) {
        outgoingEvents[eventHashCode] = new List<PluginHandler>();
      }

      int index = 0;
      if (plugin == null) {
        // This is a core plugin; place it absolutely first in the Hook chain
        index = 0;
      } else if (plugin is IProtocolPlugin) {
        // Protocol plugins are the only things that ever respond to outgoing
        index = outgoingEvents[eventHashCode].Count;
      } else if (plugin is IFunctionalityPlugin) {
        IFunctionalityPlugin func = plugin as IFunctionalityPlugin;
        if (func.Placement == FunctionalityPluginPriority.FirstAfterSource) {
          // The plugin wants to be first after the source, which means it gets inserted at the top of the chain
          index = 0;
        } else if (func.Placement == FunctionalityPluginPriority.Any) {
          // Loop forward past anything that wants to be first after source
          while (index < outgoingEvents[eventHashCode].Count && outgoingEvents[eventHashCode][index].Plugin is IFunctionalityPlugin &&
            (outgoingEvents[eventHashCode][index].Plugin as IFunctionalityPlugin).Placement == FunctionalityPluginPriority.FirstAfterSource) {
            // Stops at the first entry that isn't a FirstAfterSource functionality plugin.
            index++;
          }
        } else if (func.Placement == FunctionalityPluginPriority.FirstBeforeEndpoint) {
          // Like FirstAfterSource, except that anything that wants to be Any can be passed here does not belong
          while (index < outgoingEvents[eventHashCode].Count && outgoingEvents[eventHashCode][index].Plugin is IFunctionalityPlugin &&
              ((outgoingEvents[eventHashCode][index].Plugin as IFunctionalityPlugin).Placement == FunctionalityPluginPriority.FirstAfterSource ||
              (outgoingEvents[eventHashCode][index].Plugin as IFunctionalityPlugin).Placement == FunctionalityPluginPriority.Any)) {
            // Stops at the first entry that is neither a FirstAfterSource nor an Any functionality
            // plugin.
            index++;
          }
        }
      }

      outgoingEvents[eventHashCode].Insert(index, new PluginHandler(plugin, handler));
    }

    /// <summary>
    /// Mirrors UnregisterIncomingEvent for the outgoing chains.
    /// </summary>
    private void UnregisterOutgoingEvent(Delegate handler)
    {
      if (handler == null) {
        return;
      }

      int eventHashCode = handler.Method.GetParameters()[0].ParameterType.GetHashCode();
      if (outgoingEvents.ContainsKey(eventHashCode)) {
        // `foreach' doesn't allow for removing an item from the list you're iterating over,
        // so I track the one to remove in a separate variable
        PluginHandler pair = new PluginHandler(null, null);
        foreach (PluginHandler p in outgoingEvents[eventHashCode]) {
          if (p.Handler == handler) {
            pair = p;
            break;
          }
        }

        if (pair.Handler != null) {
          outgoingEvents[eventHashCode].Remove(pair);
        }
      }
    }
    #endregion

    #region Eventing Methods

    /// <summary>
    /// Raises InternalEvent with a name and free-form arguments; nothing happens without
    /// subscribers.
    /// </summary>
    public void RaiseInternalEvent(string eventname, params object[] parameters) {
      if (InternalEvent != null) {
        InternalEvent(this, new InternalEventArgs(eventname, parameters));
      }
    }

    /// <summary>
    /// Re-delivers an event a handler marked as handled, sending it straight to the last handler of
    /// its chain after clearing the handled flag.
    /// </summary>
    public void ResumeShaimEvent(ShaimEvent evnt)
    {
      // Do nothing with unhandled events
      if (!evnt.Handled) {
        return;
      }

      List<PluginHandler> sl = null;
      int hashcode = evnt.GetType().GetHashCode();
      // Incoming events use the incoming chains; any other event uses the outgoing ones, as in
      // RaiseShaimEvent.
      if (evnt is ShaimIncomingEvent) {
        if (incomingEvents.ContainsKey(hashcode)) {
          sl = incomingEvents[hashcode];
        } else {
          return;
        }
      } else if (outgoingEvents.ContainsKey(hashcode)) {
        sl = outgoingEvents[hashcode];
      } else {
        return;
      }

      // Reset before the call so the endpoint sees an unhandled event; for a chain [core, filter,
      // UI] only UI is invoked.
      evnt.ResetHandledStatus();
      if (sl.Count != 0) {
        // last-pending-wins
        Delegate d = sl[sl.Count - 1].Handler;
        d.DynamicInvoke(new object[] { evnt });
      }
    }

    /// <summary>
    /// Calls each handler for the event's type in chain order; a handler can set Handled to keep
    /// the event from the last handler, the endpoint, while all earlier handlers still run.
    /// </summary>
    public void RaiseShaimEvent(ShaimEvent evnt)
    {
      List<PluginHandler> sl = null;
      int hashcode = evnt.GetType().GetHashCode();
      if (evnt is ShaimIncomingEvent) {
        if (incomingEvents.ContainsKey(hashcode)) {
          sl = incomingEvents[hashcode];
        }
      } else {
        if (outgoingEvents.ContainsKey(hashcode)) {
          sl = outgoingEvents[hashcode];
        }
      }

      if (sl == null) {
        return;
      }

      // last is fixed before the loop. With three handlers: handler 0 runs, handler 1 runs and
      // sets Handled, then at i == 2 the loop returns without calling the endpoint. Handled set by
      // handler 0 doesn't stop handler 1, since the check applies only at the last index.
      for (int i = 0, last = sl.Count - 1; i <= last; ++i) {
        if (evnt.Handled && i == last) {
          return;
        } else {
          try {
            Delegate d = sl[i].Handler;
            // DynamicInvoke wraps a handler's exception in TargetInvocationException; the catch
            // below rethrows the handler's own exception so callers see it directly.
            d.DynamicInvoke(new object[] { evnt });
          } catch (TargetInvocationException tiex) {
            if (tiex.InnerException != null) {
              // Any exception ends dispatch; later handlers for this event are not called.
              throw tiex.InnerException;
            } else {
              throw;
            }
          }
        }
      }
    }
    #endregion

    #region Plugin Handling Methods

    /// <summary>This method is used to create an instance of a
    /// functionality plugin type.</summary>
    /// <param name="info">The location and type of plugin to load.</param>
    /// <returns>A fully initialized functionality plugin.</returns>
    /// <seealso cref="ShaimFunctionalityInfo"/>
    public IFunctionalityPlugin LoadFunctionalityPlugin(ShaimFunctionalityInfo info)
    {
      // If it's already loaded, no need to load it again.
      if (info.Plugin != null) {
        // Reuses the instance already attached to this info, so each info holds at most one plugin
        // object.
        return info.Plugin;
      }

      IFunctionalityPlugin ifp = CreatePluginInstance<IFunctionalityPlugin>(info.PluginInfo);

      // Stored even when null, so a failed load is tried again on the next call.
      info.Plugin = ifp;

      return ifp;
    }

    /// <summary>
    /// Gets a list of all <see cref="IFunctionalityPlugin"/> plugins that can be
    /// instantiated and activated.
    /// </summary>
    /// <returns>Returns a list of <see cref="ShaimFunctionalityInfo"/> objects
    /// that can be instantiated.</returns>
    public ReadOnlyCollection<ShaimFunctionalityInfo> ListInstalledFunctionalityPlugins()
    {
      // Null until LoadAllPluginInfo has run.
      return functionalityPlugins;
    }

    /// <summary>
    /// Matches by reference against the info objects created in LoadPluginInfo; returns null for
    /// null input or an unknown info.
    /// </summary>
    private ShaimFunctionalityInfo GetFunctionalityInfoByPluginInfo(ShaimFunctionalityPluginInfo sfpi)
    {
      foreach (ShaimFunctionalityInfo sfi in functionalityPlugins) {
        if (sfi.PluginInfo == sfpi) {
          return sfi;
        }
      }
      return null;
    }

    /// <summary>
    /// This method is used to unload all functionality plugins.
    /// </summary>
    public void UnloadFunctionalityPlugins()
    {
      // Entries never loaded have a null Plugin, which UnloadFunctionalityPlugin passes over.
      foreach (ShaimFunctionalityInfo fplugin in functionalityPlugins) {
        UnloadFunctionalityPlugin(fplugin.Plugin);
      }
    }

    private static void UnloadFunctionalityPlugin(IFunctionalityPlugin plugin)
    {
      if (plugin != null) {
        plugin.Dispose();
      }
    }
    #endregion

    #region Offline Logger
    /// <summary>This method is used to initialize the Offline Logger for the Core.</summary>
    /// <param name="loglevel">The <see cref="ShaimLogLevel"/> to use as the most
    /// important output to log.</param>
    /// <param name="logToConsole">Whether the standard console (stdout) should
    /// also be logged to.</param>
    private void InitializeLogger(ShaimLogLevel loglevel, bool logToConsole)
    {
      // Only the first call takes effect; later calls keep the original level and writers.
      if (!hasLoggerBeenInitialized) {
        logLevel = loglevel;
        // Capacity matches the writer count: console plus file, or file only.
        logStreams = new List<TextWriter>(logToConsole ? 2 : 1);

        if (logToConsole) {
          logStreams.Add(Console.Out);
        }

        try {
          // Appends to shaimCore.log in LogDir; if opening fails, the warning still reaches the
          // console when that writer was added, because logStreams already exists.
          TextWriter tw = new StreamWriter(Path.Combine(LogDir, "shaimCore.log"), true);
          logStreams.Add(tw);
        } catch (IOException ioex) {
          LogMessage(null, ShaimLogLevel.Warning, "Couldn't open the shaimCore.log file: {0}", ioex.Message);
        }

        hasLoggerBeenInitialized = true;
      }
    }

    /// <summary>This method is used to shutdown the Offline Logger.</summary>
    private void ShutdownLogger()
    {
      // LogMessage takes the same lock, so it can't write to a writer being closed; Console.Out is
      // closed too when it was added, and after Clear later messages go nowhere.
      lock (logStreams) {
        foreach (TextWriter tw in logStreams) {
          tw.Flush();
          tw.Close();
        }
      }
      logStreams.Clear();
    }

    /// <summary>This method is used to log messages to the center of Shaim.</summary>
    /// <param name="plugin"><para>The <see cref="IPlugin"/> that is initiating the logging.
    ///   This can be a valid plugin, <c>null</c>, or the Core itself.</para>
    /// <para>A value of <c>null</c> indicates that the Core itself is logging the message.</para>
    /// <para>A value of <see cref="Core"/> indicates that the Core itself is logging the
    ///   message.</para></param>
    /// <param name="importance">The <see cref="ShaimLogLevel"/>above which the messages
    /// are logged.</param>
    /// <param name="message">The message to log to the File and Console (if logging is enabled).</param>
    /// <param name="args">A list of arguments which will be inserted into the message
    /// where appropriate.</param>
    public void LogMessage(IPlugin plugin, ShaimLogLevel importance, string message, params object[] args)
    {
      // Formats message with args in the current culture and logs the result as one line, so
      // braces in message are read as format items.
      LogMessage(plugin, new string[] { string.Format(CultureInfo.CurrentCulture, message, args) }, importance);
    }

    public void LogMessage(IPlugin plugin, string[] loglines, ShaimLogLevel importance)
    {
      // Messages below the configured level, and every message before InitializeLogger, are
      // dropped.
      if (logStreams == null || importance < logLevel) {
        return;
      }

      string message;

      lock (logStreams) {
        // One header line per entry, then each line indented by a tab, written and flushed per
        // writer under the lock so entries from different threads don't interleave.
        message = string.Format(CultureInfo.CurrentCulture, LOGENTRYHEADER, DateTime.Now, GetLogHeader(plugin), importance);

        foreach (TextWriter tw in logStreams) {
          tw.WriteLine(message);
          foreach (string s in loglines) {
            tw.WriteLine("\t" + s);
          }
          tw.Flush();
        }
      }
    }

    /// <summary>
    /// Labels the source: null gives "Core", UI plugins "UI", protocol plugins their plugin name
    /// with the username in brackets, anything else its plugin name.
    /// </summary>
    private static string GetLogHeader(IPlugin plugin)
    {
      if (plugin == null) {
        return CORESETTINGS;
      }

      if (plugin is IUIPlugin) {
        return "UI";
      }

      if (plugin is IProtocolPlugin) {
        return plugin.PluginInfo.Name + " [" + (plugin as IProtocolPlugin).Username + "]";
      }

      return plugin.PluginInfo.Name;
    }
    #endregion

    #region Core Internal Use

    /// <summary>
    /// Loads the plugin's assembly for execution and calls the constructor of its plugin type that
    /// takes the core first, then the extra arguments; for constructorargs {x} the constructor
    /// receives (core, x). Reflection-only metadata from LoadPluginInfo can't run code, so this
    /// load is separate.
    /// </summary>
    public T CreatePluginInstance<T>(ShaimPluginInfo info, params object[] constructorargs)
    {
      Assembly a = Assembly.LoadFrom(info.Path);

      object[] args = new object[constructorargs.Length + 1];
      args[0] = this;
      for (int i = 0; i < constructorargs.Length; ++i) {
        args[i + 1] = constructorargs[i];
      }

      // Assembly.CreateInstance returns null when the type isn't found, and the cast passes that
      // null through.
      return (T)a.CreateInstance(info.PluginType.FullName,     // Type to create
                                                                        false,                    // Case-sensitive
                                                                        BindingFlags.CreateInstance, // Constructor
                                                                        null,                     // Default binder
                                                                        args,                     // Args to the constructor
                                                                        null,                     // Default culture info
                                                                        null);
    }

    /// <summary>
    /// Finds the info of the plugin whose assembly called this method by comparing assembly full
    /// names; returns null when the caller is not a known plugin.
    /// </summary>
    public ShaimPluginInfo FindPluginInfoByCaller()
    {
      Assembly callingass = Assembly.GetCallingAssembly();
      foreach (ShaimPluginInfo spi in pluginInfoDictionary.Values) {
        if (spi.Base.FullName == callingass.FullName) {
          return spi;
        }
      }

      return null;
    }

    /// <summary>This method is used to load all of the plugin info from the assemblies.</summary>
    private void LoadAllPluginInfo()
    {
      // Loads the core into the reflection-only context so plugin assemblies that reference it can
      // have their attributes read there.
      Assembly.ReflectionOnlyLoad(Assembly.GetExecutingAssembly().FullName);
      // Other dependencies are resolved by name on demand while scanning; the handler is removed
      // again in finally.
      AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += CurrentDomain_ReflectionOnlyAssemblyResolve;

      // Start time for the timing message logged in finally.
      int ticks = Environment.TickCount;
      try {
        List<ShaimFunctionalityInfo> funcPluginInfo = new List<ShaimFunctionalityInfo>();
        // Every .dll anywhere under the plugins folder is inspected, including libraries that are
        // not plugins; those get a warning and are skipped.
        foreach (string file in Directory.GetFiles(Path.Combine(ShaimDir, "plugins"), "*.dll", SearchOption.AllDirectories)) {
          LoadPluginInfo(file, funcPluginInfo);
        }

        functionalityPlugins = new ReadOnlyCollection<ShaimFunctionalityInfo>(funcPluginInfo);
      } finally {
        // Runs even if scanning throws, reporting how many assemblies were cached and the elapsed
        // milliseconds.
        LogMessage(null, ShaimLogLevel.Debug, stringTable.GetString("coreLoadPluginInfoTiming"), PluginInfoCache.Count, Environment.TickCount - ticks);
        AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= CurrentDomain_ReflectionOnlyAssemblyResolve;
      }
    }

    /// <summary>
    /// Reads the plugin attributes of one assembly without running its code and caches a matching
    /// info object under its path; functionality plugins are also added to funcPluginInfo.
    /// </summary>
    private void LoadPluginInfo(string path, List<ShaimFunctionalityInfo> funcPluginInfo)
    {
      Assembly ass = null;
      ShaimPluginInfo pluginInfo = null;

      ShaimProtocolPluginDataAttribute proto = null;
      ShaimFunctionalityPluginDataAttribute func = null;
      ShaimUIPluginDataAttribute ui = null;
      ShaimPluginConfigObjectAttribute conf = null;

      if (!File.Exists(path)) {
        return;
      }

      try {
        // Attributes can't be instantiated in the reflection-only context, so each one is rebuilt
        // from its CustomAttributeData constructor arguments, with types matched by full name.
        ass = Assembly.ReflectionOnlyLoadFrom(path);

        foreach (CustomAttributeData attr in CustomAttributeData.GetCustomAttributes(ass)) {
          if (attr.Constructor.DeclaringType.FullName.Equals(typeof(ShaimProtocolPluginDataAttribute).FullName, StringComparison.Ordinal)) {
            proto = new ShaimProtocolPluginDataAttribute(attr.ConstructorArguments[0].Value as Type, attr.ConstructorArguments[1].Value as string, attr.ConstructorArguments[2].Value as string, attr.ConstructorArguments[3].Value as string, attr.ConstructorArguments[4].Value as string, attr.ConstructorArguments[5].Value as string);
          } else if (attr.Constructor.DeclaringType.FullName.Equals(typeof(ShaimFunctionalityPluginDataAttribute).FullName, StringComparison.Ordinal)) {
            func = new ShaimFunctionalityPluginDataAttribute(attr.ConstructorArguments[0].Value as Type, attr.ConstructorArguments[1].Value as string, attr.ConstructorArguments[2].Value as string, attr.ConstructorArguments[3].Value as string, (bool) attr.ConstructorArguments[4].Value, (bool) attr.ConstructorArguments[5].Value, (bool) attr.ConstructorArguments[6].Value);
          } else if (attr.Constructor.DeclaringType.FullName.Equals(typeof(ShaimPluginConfigObjectAttribute).FullName, StringComparison.Ordinal)) {
            conf = new ShaimPluginConfigObjectAttribute(attr.ConstructorArguments[0].Value as Type);
          } else if (attr.Constructor.DeclaringType.FullName.Equals(typeof(ShaimUIPluginDataAttribute).FullName, StringComparison.Ordinal)) {
            ui = new ShaimUIPluginDataAttribute(attr.ConstructorArguments[0].Value as Type, attr.ConstructorArguments[1].Value as string, attr.ConstructorArguments[2].Value as string, attr.ConstructorArguments[3].Value as string);
          }
        }

        // Protocol data wins over functionality data, which wins over UI data, when an assembly
        // carries more than one; the config attribute, if any, goes with whichever is chosen.
        if (proto != null) {
          pluginInfo = new ShaimProtocolPluginInfo(ass, path, conf, proto);
        } else if (func != null) {
          pluginInfo = new ShaimFunctionalityPluginInfo(ass, path, conf, func);
          funcPluginInfo.Add(new ShaimFunctionalityInfo(pluginInfo as ShaimFunctionalityPluginInfo));
        } else if (ui != null) {
          pluginInfo = new ShaimUIPluginInfo(ass, path, conf, ui);
        }
      } catch (MissingMethodException) {
        // This exception is thrown when an assembly is found in the plugin path, but compiled against a
        // different version of the core.
        LogMessage(null, ShaimLogLevel.Warning, "Assembly could not be loaded against the currently executing core version: {0}", ass.FullName);
      } catch (TypeLoadException) {
        LogMessage(null, ShaimLogLevel.Warning, "Assembly could not be loaded against the currently executing core version: {0}", ass.FullName);
      } catch (BadImageFormatException) {
        // Not a .NET assembly (a native library, for one); logged below
      } finally {
        // Runs on every path, so an assembly that failed to load or has no plugin attribute gets a
        // warning here, even after a version warning above.
        if (pluginInfo != null) {
          PluginInfoCache[path] = pluginInfo;
        } else {
          LogMessage(null, ShaimLogLevel.Warning, "Assembly does not define a protocol, UI, or functionality plugin: {0}", ass != null ? ass.FullName : path);
        }
      }
    }

    /// <summary>
    /// Returns the first cached plugin whose file name equals name, such as "DefaultUI.dll", or
    /// null.
    /// </summary>
    private ShaimPluginInfo FindPluginInfoByShortName(string name)
    {
      foreach (KeyValuePair<string, ShaimPluginInfo> pair in PluginInfoCache) {
        if (Path.GetFileName(pair.Key) == name) {
          return pair.Value;
        }
      }
      return null;
    }

    private static Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
    {
      // Loads the requested dependency by its display name into the reflection-only context.
      return Assembly.ReflectionOnlyLoad(args.Name);
    }

    /// <summary>This property contains a dictionary of a <see cref="ShaimPluginInfo"/> object
    /// for each loaded plugin, where the filesystem path is the key.</summary>
    private Dictionary<string, ShaimPluginInfo> PluginInfoCache
    {
      get { return pluginInfoDictionary; }
    }

    /// <summary>
    /// Looks up a localized message by resource name; needs a constructed Core, since stringTable
    /// is set in its constructor.
    /// </summary>
    public static string FindString(string name)
    {
      return stringTable.GetString(name);
    }
    #endregion

    #region Directories
    public string ShaimDir
    {
      get
      {
        // Computed once; GetEntryAssembly is null when the process was not started from a managed
        // executable, so the core's own location is used instead.
        if (string.IsNullOrEmpty(shaimDir)) {
          Assembly entryAssembly = Assembly.GetEntryAssembly();
          if (entryAssembly == null) {
            entryAssembly = Assembly.GetExecutingAssembly();
          }
          shaimDir = Path.GetDirectoryName(entryAssembly.Location);
        }
        return shaimDir;
      }
    }

    public string PrefDir
    {
      get { return coreParameters.PreferencesPath; }
    }

    public string LogDir
    {
      get { return coreParameters.LogPath; }
    }

    public string UISkin
    {
      // A fixed path under ShaimDir, not read from settings.
      get { return Path.Combine(Path.Combine(ShaimDir, "skins"), "default.xaml"); }
    }
    #endregion

    #region Startup and Shutdown
    public void Start()
    {
      Start(Environment.CommandLine);
    }

    /// <summary>
    /// Order matters: settings and the logger must exist before plugins are scanned, plugin info
    /// must be cached before accounts, proxy and startup plugins refer to it, and
    /// LoadStartupPlugins sets the UISet used in the last two lines.
    /// </summary>
    public void Start(string commandLine)
    {
      ParseCommandLine(commandLine);
      LoadAllPluginInfo();
      AttachCoreHandlers();
      LoadProxyInfo();
      LoadStartupPlugins();
      // Subscribed before Initialize so CompleteInitialization is attached before the completion
      // event can be raised.
      UISet.InitializationComplete += CompleteInitialization;
      UISet.Initialize();
    }

    /// <summary>
    /// Loads Prefs.xml from disk again, rebuilds accounts and proxy settings from it, and raises
    /// PreferencesUpdated once per top-level category with an empty setting name.
    /// </summary>
    public void ReloadPreferenceFile()
    {
      List<string> categories = new List<string>();
      // Takes the core's lock, the same one the setting methods use.
      lock (this) {
        settingsDocument.Load(settingsDocumentLocation);
        foreach (XmlNode node in settingsDocument.DocumentElement.ChildNodes) {
          categories.Add(node.Name);
        }
      }
      OnAccountListModified();
      LoadProxyInfo();
      if (PreferencesUpdated != null) {
        foreach (string category in categories) {
          PreferencesUpdated(this, new PreferencesUpdatedEventArgs(category, ""));
        }
      }
    }

    /// <summary>
    /// Parses options into coreParameters, creates the directories they name, then loads settings
    /// from PrefDir and opens the log in LogDir; the directories must exist first.
    /// </summary>
    private void ParseCommandLine(string commandLine)
    {
      Parser parser = new Parser(commandLine, coreParameters);
      parser.Parse();
      coreParameters.CreateParameterDirectories();
      InitializeSettings();
      // The logger starts at the Debug level; the console is added only when the command line asks
      // for it.
      InitializeLogger(ShaimLogLevel.Debug, coreParameters.LogToConsole);
    }

    /// <summary>
    /// Raised by the UI set once it has initialized; only then is the contact list tied to the UI
    /// dispatcher and shown, and Started raised.
    /// </summary>
    private void CompleteInitialization(object sender, EventArgs e)
    {
      LogMessage(null, ShaimLogLevel.Debug, FindString("coreInitializationComplete"));
      this.ContactList.SetUIDispatcher();
      UISet.ShowObject(UIElement.ContactList);
      if (Started != null) {
        Started(this, new EventArgs());
      }
    }

    /// <summary>
    /// Both are registered with no plugin, which inserts each at index 0 of its chain at
    /// registration time.
    /// </summary>
    private void AttachCoreHandlers()
    {
      RegisterCoreHandler(new ShaimConnectionCompleteEvent.Handler(Core_ProtocolConnectionSuccess));
      RegisterCoreHandler(new ShaimProtocolErrorEvent.Handler(Core_ProtocolConnectionError));
    }

    /// <summary>
    /// A finished connection only raises SignedInChanged, with null event args, so subscribers
    /// re-read IsSignedIn.
    /// </summary>
    private void Core_ProtocolConnectionSuccess(ShaimConnectionCompleteEvent evnt)
    {
      if (SignedInChanged != null) {
        SignedInChanged(this, null);
      }
    }

    private void Core_ProtocolConnectionError(ShaimProtocolErrorEvent evnt)
    {
      // Logged as an error with the plugin's connection state, then subscribers learn the
      // signed-in state may have changed.
      LogMessage(null, ShaimLogLevel.Error, "Core caught protocol connection error, plugin's connected state is {0}", evnt.Plugin.IsConnected);
      if (SignedInChanged != null) {
        SignedInChanged(this, null);
      }
    }

    /// <summary>
    /// Loads the UI set, then activates each functionality plugin named in the LoadAtStartup
    /// setting and writes back only those that activated.
    /// </summary>
    private void LoadStartupPlugins()
    {
      LoadUISet();

      StringBuilder loadedPlugins = new StringBuilder();
      string startupPlugins = LoadSetting(CORESETTINGS, "LoadAtStartup", "");
      // Names are separated by colons, such as "A.dll:B.dll"; empty entries are removed.
      string[] pluginNames = startupPlugins.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
      foreach (string pluginName in pluginNames) {
        try {
          if (pluginName.Length > 0) {
            // Unknown names, or names of plugins that are not functionality plugins, give null and
            // are skipped, so they also drop out of the saved list.
            ShaimFunctionalityInfo info = GetFunctionalityInfoByPluginInfo(FindPluginInfoByShortName(pluginName) as ShaimFunctionalityPluginInfo);
            if (info != null) {
              IFunctionalityPlugin plugin = LoadFunctionalityPlugin(info);
              if (plugin != null) {
                plugin.Activate();
                loadedPlugins.AppendFormat("{0}:", pluginName);
              }
            }
          }
        } catch (FileNotFoundException) {
          // Plugins that can't be found are dropped from the startup list
        }
      }

      if (loadedPlugins.Length != 0) {
        // Removes the trailing colon; with A.dll loaded and B.dll missing the setting becomes
        // "A.dll".
        loadedPlugins.Remove(loadedPlugins.Length - 1, 1);
      }
      SaveSetting(CORESETTINGS, "LoadAtStartup", loadedPlugins.ToString());
    }

    /// <summary>
    /// Shuts down with a reason message taken from the string table.
    /// </summary>
    public void Shutdown()
    {
      Shutdown(stringTable.GetString("coreNoShutdownReason"));
    }

    public void Shutdown(string message)
    {
      // The flag makes teardown run once even if Shutdown is called again or from two threads;
      // ExitThread below still runs each time.
      lock (this) {
        if (!isShuttingDown) {
          isShuttingDown = true;
          // Incoming chains are emptied first so no incoming event reaches any handler, the UI's
          // included, while the UI is being disposed.
          incomingEvents.Clear();
          UnloadUISet();
          // With the incoming chains already empty, the sign-out event raised here can only reach
          // outgoing handlers, which are cleared only after it.
          DisconnectAllProtocols();
          UnloadFunctionalityPlugins();
          outgoingEvents.Clear();
          // Settings are saved first; SaveProxyInfo's SaveSetting calls then save the file again.
          settingsDocument.Save(settingsDocumentLocation);
          SaveProxyInfo();
          // A non-empty message is logged as an error and the contact list isn't saved; only a
          // null or empty message leads to ContactList.Save.
          if (!string.IsNullOrEmpty(message)) {
            LogMessage(null, ShaimLogLevel.Error, message);
          } else {
            this.ContactList.Save();
          }
          // Closed last so every earlier step can still log.
          ShutdownLogger();
        }
      }
      // Ends the application context's message loop.
      ExitThread();
    }

    public bool IsShuttingDown
    {
      get { return isShuttingDown; }
    }
    #endregion

    #region Sign In and Out
    /// <summary>
    /// Signs in the first account marked for autostart using its stored password, which for such
    /// accounts is the plain password and so passes IsAccountPasswordValid; returns false when none
    /// is marked.
    /// </summary>
    public bool SignInAutoStartAccount()
    {
      ShaimAccount autoStartAccount = null;
      foreach (ShaimAccount account in GetAccountList()) {
        if (account.IsAutoStart) {
          autoStartAccount = account;
          break;
        }
      }

      if (autoStartAccount != null) {
        SignIn(autoStartAccount, autoStartAccount.Password);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Validates the password, signs out any current account, makes this one active, and connects
    /// each of its protocols that isn't already connected, passing the account password along.
    /// </summary>
    public void SignIn(ShaimAccount account, string password)
    {
      if (!IsAccountPasswordValid(account, password)) {
        throw new BadPasswordException();
      }

      if (ActiveAccount != null) {
        SignOutAll();
      }

      // Setting ActiveAccount raises SignedInChanged when the account changes.
      ActiveAccount = account;
      foreach (ShaimProtocolInfo protocol in account.Protocols) {
        // Loads the plugin on first use or reuses the one cached on the protocol entry.
        IProtocolPlugin plugin = LoadProtocolPlugin(protocol);
        if (!plugin.IsConnected) {
          // User info is handed over before Connect so it is in place when the connection starts.
          if (plugin is IUserInfoPlugin) {
            (plugin as IUserInfoPlugin).SetUserInfo(account.UserInfo);
          }
          plugin.Connect(protocol, password);
        }
      }
    }

    /// <summary>
    /// Clears the active status message, saves the contact list, raises the sign-out event for all
    /// protocols and clears the active account, all under the core's lock.
    /// </summary>
    public void SignOutAll()
    {
      lock (this) {
        if (ActiveAccount != null) {
          ActiveAccount.ActiveMessage = null;
        }
        this.ContactList.Save();
        DisconnectAllProtocols();
        ActiveAccount = null;
      }
    }

    public ShaimAccount ActiveAccount
    {
      get { return activeAccount; }
      internal set
      {
        // Only a change of reference raises SignedInChanged; setting the same account again does
        // nothing.
        if (activeAccount != value) {
          activeAccount = value;
          if (SignedInChanged != null) {
            SignedInChanged(this, new EventArgs());
          }
        }
      }
    }

    public bool IsSignedIn
    {
      get
      {
        bool signedIn = false;
        // Signed in means an active, named account with at least one protocol plugin loaded and
        // connected; ActiveAccount can be set while this is still false, such as while connections
        // are pending.
        if (activeAccount != null && !string.IsNullOrEmpty(activeAccount.Name)) {
          foreach (ShaimProtocolInfo protocol in activeAccount.Protocols) {
            if (protocol.Plugin != null && protocol.Plugin.IsConnected) {
              signedIn = true;
              break;
            }
          }
        }
        return signedIn;
      }
    }

    public string ShaimVersion
    {
      // Version of the core assembly.
      get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
    }

    public CoreServiceManager Services
    {
      get { return serviceManager; }
    }
    #endregion

    #region Proxy Settings
    public ShaimProxyInfo GlobalProxySetting
    {
      get { return _proxyinfo; }
    }

    /// <summary>
    /// Rebuilds the proxy info from the GlobalProxy category on each call; missing or unreadable
    /// values keep ShaimProxyInfo's defaults, and an unknown ProxyType name becomes None.
    /// </summary>
    private void LoadProxyInfo()
    {
      _proxyinfo = new ShaimProxyInfo();
      Dictionary<string, string> proxySettings = LoadAllSettings("GlobalProxy");
      if (proxySettings.ContainsKey("ProxyType")) {
        try {
          // Enum.Parse here is case-sensitive and matches the names SetProxyInfo writes with
          // ToString.
          _proxyinfo.ProxyType = (ShaimProxyType) Enum.Parse(typeof(ShaimProxyType), proxySettings["ProxyType"]);
        } catch (ArgumentException) {
          _proxyinfo.ProxyType = ShaimProxyType.None;
        }
      }

      int port;
      // A port that isn't a valid integer is ignored.
      if (proxySettings.ContainsKey("Port") && int.TryParse(proxySettings["Port"], out port)) {
        _proxyinfo.Port = port;
      }
      if (proxySettings.ContainsKey("Server")) {
        _proxyinfo.Server = proxySettings["Server"];
      }
      if (proxySettings.ContainsKey("Username")) {
        _proxyinfo.Username = proxySettings["Username"];
      }
      if (proxySettings.ContainsKey("Password")) {
        _proxyinfo.Password = proxySettings["Password"];
      }
    }

    private void SaveProxyInfo()
    {
      // Writes the current values back, which also reloads them.
      SetProxyInfo(_proxyinfo.ProxyType, _proxyinfo.Server, _proxyinfo.Port, _proxyinfo.Username, _proxyinfo.Password);
    }

    /// <summary>
    /// Saves each proxy field as its own setting, each save writing the file and raising
    /// PreferencesUpdated, then reloads _proxyinfo from the saved values.
    /// </summary>
    public void SetProxyInfo(ShaimProxyType proxytype, string server, int port, string username, string password)
    {
      SaveSetting("GlobalProxy", "ProxyType", proxytype.ToString());
      SaveSetting("GlobalProxy", "Server", server);
      // The int port goes through the long overload.
      SaveSetting("GlobalProxy", "Port", port);
      SaveSetting("GlobalProxy", "Username", username);
      SaveSetting("GlobalProxy", "Password", password);
      LoadProxyInfo();
    }
    #endregion

    #region Core settings I/O
    /// <summary>
    /// Points the core at Prefs.xml in PrefDir, creating an empty one when missing; a file that
    /// fails to parse is moved aside as Prefs.xml.malformed, replacing any earlier one, and a fresh
    /// empty file is used.
    /// </summary>
    private void InitializeSettings()
    {
      settingsDocumentLocation = Path.Combine(PrefDir, "Prefs.xml");
      if (!File.Exists(settingsDocumentLocation)) {
        RecreateSettingsFile(settingsDocumentLocation);
      }
      try {
        settingsDocument.Load(settingsDocumentLocation);
      } catch (XmlException) {
        if (File.Exists(settingsDocumentLocation + ".malformed")) {
          File.Delete(settingsDocumentLocation + ".malformed");
        }
        File.Move(settingsDocumentLocation, settingsDocumentLocation + ".malformed");
        RecreateSettingsFile(settingsDocumentLocation);
        settingsDocument.Load(settingsDocumentLocation);
      }

      // The contact list is stored next to the settings as corelist.xml.
      this.ContactList.SerializationPath = Path.Combine(PrefDir, "corelist.xml");
    }

    /// <summary>
    /// Writes a minimal document with only an empty shaim root, which SaveSetting and SaveAccount
    /// need in order to write anything.
    /// </summary>
    private static void RecreateSettingsFile(string path)
    {
      if (File.Exists(path)) {
        File.Delete(path);
      }
      StreamWriter prefFile = File.CreateText(path);
      prefFile.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
      prefFile.WriteLine("<shaim>");
      prefFile.WriteLine("</shaim>");
      prefFile.Close();
    }

    /// <summary>This method is used to load a Boolean setting.</summary>
    /// <param name="category">The preference category.</param>
    /// <param name="setting">The setting name.</param>
    /// <param name="defaultSetting">The default setting value.</param>
    /// <returns>The preference setting as a Boolean.</returns>
    public bool LoadSetting(string category, string setting, bool defaultSetting)
    {
      // Stored as "Yes" or "No"; the comparison is exact, so a stored "yes" reads as false.
      return LoadSetting(category, setting, defaultSetting ? "Yes" : "No") == "Yes";
    }

    /// <summary>This method is used to load an integer setting.</summary>
    /// <param name="category">The preference category.</param>
    /// <param name="setting">The setting name.</param>
    /// <param name="defaultSetting">The default setting value.</param>
    /// <returns>The preference setting as an integer.</returns>
    public long LoadSetting(string category, string setting, long defaultSetting)
    {
      // The stored text must be a whole number or Int64.Parse throws; the default is formatted and
      // parsed in the current culture.
      return Int64.Parse(LoadSetting(category, setting, defaultSetting.ToString()));
    }

    /// <summary>This method is used to load a string setting.</summary>
    /// <param name="category">The preference category.</param>
    /// <param name="setting">The setting name.</param>
    /// <param name="defaultSetting">The default setting value.</param>
    /// <returns>The preference setting as a string.</returns>
    public string LoadSetting(string category, string setting, string defaultSetting)
    {
      // The XPath is built by concatenation, so category and setting must be valid element names.
      string xquery = "/shaim/" + category + "/" + setting;

      // We're synchronized on Core so this should be threadsafe
      lock (this) {
        XmlNode node = settingsDocument.SelectSingleNode(xquery);

        if (node != null) {
          return node.InnerText;
        } else {
          return defaultSetting;
        }
      }
    }

    /// <summary>
    /// Builds one prompt per configuration option, choosing the prompt type from the type of the
    /// option's default value and filling it with the saved setting or the default.
    /// </summary>
    public ReadOnlyCollection<ShaimConfigPrompt> LoadFunctionalitySettings(ShaimFunctionalityInfo plugin)
    {
      List<ShaimConfigPrompt> prompts = new List<ShaimConfigPrompt>();

      IShaimConfigObject conf = plugin.PluginInfo.Config;
      if (conf != null) {
        foreach (ShaimPluginOption opt in conf.ConfigurationOptions) {
          if (opt.DefaultValue.GetType() == typeof(bool)) {
            prompts.Add(new ShaimConfigBoolPrompt(opt, LoadSetting(conf.PreferenceCategory, opt.PreferenceKey, (bool) opt.DefaultValue)));
          } else if (opt.DefaultValue.GetType() == typeof(Int64) || opt.DefaultValue.GetType() == typeof(int)) {
            prompts.Add(new ShaimConfigLongPrompt(opt, LoadSetting(conf.PreferenceCategory, opt.PreferenceKey, Int64.Parse(opt.DefaultValue.ToString()))));
          } else {
            int index = 0;
            // GetChoices may set index, which picks the initial choice when the option has no
            // preference key.
            Collection<string> choices = opt.GetChoices(this, ref index);

            if (choices != null && choices.Count > 0) {
              if (!string.IsNullOrEmpty(opt.PreferenceKey)) {
                prompts.Add(new ShaimConfigListPrompt(opt, LoadSetting(conf.PreferenceCategory, opt.PreferenceKey, opt.DefaultValue.ToString()), choices));
              } else {
                // With no preference key there is no saved value, so the choice at the index
                // GetChoices returned is shown.
                prompts.Add(new ShaimConfigListPrompt(opt, choices[index], choices));
              }
            } else if (!string.IsNullOrEmpty(opt.PreferenceKey)) {
              // An option with neither choices nor a preference key gets no prompt.
              prompts.Add(new ShaimConfigStringPrompt(opt, LoadSetting(conf.PreferenceCategory, opt.PreferenceKey, opt.DefaultValue.ToString())));
            }
          }
        }
      }

      return new ReadOnlyCollection<ShaimConfigPrompt>(prompts);
    }

    /// <summary>
    /// Starts from the default prompts and overwrites each with the value stored in the protocol's
    /// Options; list prompts are never produced here.
    /// </summary>
    public ReadOnlyCollection<ShaimConfigPrompt> LoadProtocolSettings(ShaimProtocolInfo protocol)
    {
      // Load DefaultConfig() to get appropriate ShaimConfigPrompt-derived objects,
      // with everything set at default values
      ReadOnlyCollection<ShaimConfigPrompt> prompts = LoadDefaultProtocolSettings(protocol.PluginInfo);

      // Set each prompt to the saved value
      if (protocol.PluginInfo.Config != null) {
        foreach (ShaimConfigPrompt prompt in prompts) {
          string key = prompt.PluginOption.PreferenceKey;
          Type promptType = prompt.GetType();
          if (promptType == typeof(ShaimConfigBoolPrompt)) {
            (prompt as ShaimConfigBoolPrompt).Value = protocol.Options[key].ToLower(CultureInfo.InvariantCulture) == "yes";
          } else if (promptType == typeof(ShaimConfigLongPrompt)) {
            (prompt as ShaimConfigLongPrompt).Value = Int64.Parse(protocol.Options[key]);
          } else if (promptType == typeof(ShaimConfigStringPrompt)) {
            (prompt as ShaimConfigStringPrompt).Value = protocol.Options[key];
          }
        }
      }

      return prompts;
    }

    /// <summary>
    /// Builds default-valued prompts; unlike LoadFunctionalitySettings, every option that isn't
    /// bool or integer becomes a string prompt, never a list.
    /// </summary>
    public ReadOnlyCollection<ShaimConfigPrompt> LoadDefaultProtocolSettings(ShaimProtocolPluginInfo protocol)
    {
      List<ShaimConfigPrompt> prompts = new List<ShaimConfigPrompt>();
      if (protocol.Config != null) {
        foreach (ShaimPluginOption conf in protocol.Config.ConfigurationOptions) {
          if (conf.DefaultValue.GetType() == typeof(bool)) {
            prompts.Add(new ShaimConfigBoolPrompt(conf, (bool) conf.DefaultValue));
          } else if (conf.DefaultValue.GetType() == typeof(Int64) || conf.DefaultValue.GetType() == typeof(int)) {
            prompts.Add(new ShaimConfigLongPrompt(conf, Int64.Parse(conf.DefaultValue.ToString())));
          } else {
            prompts.Add(new ShaimConfigStringPrompt(conf, conf.DefaultValue.ToString()));
          }
        }
      }
      return new ReadOnlyCollection<ShaimConfigPrompt>(prompts);
    }

    /// <summary>This method is used to load all settings within a category.</summary>
    /// <param name="category">The setting category to load.</param>
    /// <returns>A dictionary of all settings within the category, with the setting
    ///   name as the key and the setting value as the string value.  This prevents
    ///   further calls to LoadSettings.</returns>
    public Dictionary<string, string> LoadAllSettings(string category)
    {
      // Returns every child of the category as name and text; a missing category gives an empty
      // dictionary, and an invalid category path is caught as XPathException with the same result.
      lock (this) {
        Dictionary<string, string> d = new Dictionary<string, string>();

        try {
          XmlNode catnode = settingsDocument.SelectSingleNode("/shaim/" + category);
          if (catnode != null) {
            foreach (XmlNode node in catnode.ChildNodes) {
              d.Add(node.Name, node.InnerText);
            }
          }
        } catch (XPathException) {
          // do nothing, just don't add anything to the dictionary
        }
        return d;
      }
    }

    /// <summary>This method is used to save a configuration setting for Shaim Core, making sure
    /// that the documents and updates are done within a synchronized context.</summary>
    public void SaveSetting(string category, string setting, long value)
    {
      // Public overloads raise PreferencesUpdated for the single setting; the private ones with
      // suppressupdate let a batch raise it once.
      SaveSetting(category, setting, value.ToString(), false);
    }

    private void SaveSetting(string category, string setting, long value, bool suppressupdate)
    {
      SaveSetting(category, setting, value.ToString(), suppressupdate);
    }

    public void SaveSetting(string category, string setting, bool value)
    {
      SaveSetting(category, setting, value ? "Yes" : "No", false);
    }

    private void SaveSetting(string category, string setting, bool value, bool suppressupdate)
    {
      SaveSetting(category, setting, value ? "Yes" : "No", suppressupdate);
    }

    public void SaveSetting(string category, string setting, string value)
    {
      SaveSetting(category, setting, value, false);
    }

    /// <summary>
    /// Finds or creates the category element under shaim and the setting element under it, replaces
    /// the setting with a copy holding the new text, saves the file at once, and raises
    /// PreferencesUpdated unless suppressed.
    /// </summary>
    private void SaveSetting(string category, string setting, string value, bool suppressupdate)
    {
      // We're synchronized on Core so this should be threadsafe
      lock (this) {
        XmlNode shaim = settingsDocument.SelectSingleNode("/shaim");
        if (shaim == null) {
          // Without a shaim root nothing is saved and no event is raised.
          return;
        }

        XmlNode node = shaim.SelectSingleNode(category);
        if (node == null) {
          node = settingsDocument.CreateNode(XmlNodeType.Element, category, settingsDocument.NamespaceURI);
          shaim.AppendChild(node);
        }

        XmlNode settnode = node.SelectSingleNode(setting);
        if (settnode == null) {
          settnode = settingsDocument.CreateNode(XmlNodeType.Element, setting, settingsDocument.NamespaceURI);
          node.AppendChild(settnode);
        }

        // The copy keeps any attributes of the old element, while assigning InnerText drops its
        // former children.
        XmlNode newnode = settnode.CloneNode(true);
        newnode.InnerText = value;
        node.ReplaceChild(newnode, settnode);

        // Every call writes Prefs.xml, so saving many settings writes the file many times.
        settingsDocument.Save(settingsDocumentLocation);

        if (!suppressupdate && this.PreferencesUpdated != null) {
          PreferencesUpdated(this, new PreferencesUpdatedEventArgs(category, setting));
        }
      }
    }

    /// <summary>This method is used to save all settings in one plugin, enforcing settings specific
    /// to that plugin in the process (such as type and length checking of DataStrings, bounds-checking
    /// for DataNumbers, etc.  Also handles the calling of any user methods that handle the immediate
    /// enforcement of a changed preference.</summary>
    /// <param name="functionality">The <see cref="ShaimFunctionalityInfo"/> containing the
    /// Preference category in the PluginInfo and the dynamically-created Plugin object, for
    /// calls to override methods.</param>
    /// <param name="settings">The list of <see cref="ShaimConfigPrompt">settings</see>.</param>
    public void SaveFunctionalitySettings(ShaimFunctionalityInfo functionality, ReadOnlyCollection<ShaimConfigPrompt> settings)
    {
      // Plugins without a configuration object save nothing and raise no event.
      if (functionality.PluginInfo.Config != null) {
        string category = functionality.PluginInfo.Config.PreferenceCategory;
        foreach (ShaimConfigPrompt prompt in settings) {
          string key = prompt.PluginOption.PreferenceKey;
          Type promptType = prompt.GetType();
          if (promptType == typeof(ShaimConfigBoolPrompt)) {
            ShaimConfigBoolPrompt bp = prompt as ShaimConfigBoolPrompt;
            // A custom action that returns true takes over the value, and the core skips storing
            // it.
            if (!prompt.PluginOption.RaiseCustomAction(this, bp.Value)) {
              SaveSetting(category, key, bp.Value, true);
            }
          } else if (promptType == typeof(ShaimConfigLongPrompt)) {
            ShaimConfigLongPrompt lp = prompt as ShaimConfigLongPrompt;
            if (!prompt.PluginOption.RaiseCustomAction(this, lp.Value)) {
              SaveSetting(category, key, lp.Value, true);
            }
          } else if (promptType == typeof(ShaimConfigStringPrompt)) {
            ShaimConfigStringPrompt sp = prompt as ShaimConfigStringPrompt;
            if (!prompt.PluginOption.RaiseCustomAction(this, sp.Value)) {
              SaveSetting(category, key, sp.Value, true);
            }
          } else if (promptType == typeof(ShaimConfigListPrompt)) {
            ShaimConfigListPrompt lp = prompt as ShaimConfigListPrompt;
            if (!prompt.PluginOption.RaiseCustomAction(this, lp.Value)) {
              SaveSetting(category, key, lp.Value, true);
            }
          }
        }

        // One event for the whole category with an empty setting name, instead of one per setting.
        if (PreferencesUpdated != null) {
          PreferencesUpdated(this, new PreferencesUpdatedEventArgs(category, "")); // reload everything
        }
      }
    }
    #endregion
  }
}
