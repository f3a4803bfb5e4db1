using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

using renvevio.shaim.Services;
using renvevio.shaim.Utilities;

// There are three sections to this interface implementation file:
// 1.) Plugin methods.  Interface methods for common Shaim plugin functions.
// 2.) Proxy utility.  Open TCP connections for plugins through the currently configured set of proxy servers.
// 3.) UI Set methods.  Interface methods specific to the user interface loading and status.
namespace renvevio.shaim
{
  partial class Core
  {
    /// <summary>
    /// Pairs a plugin with a delegate that it supplied.
    /// </summary>
    private struct PluginHandler
    {
      public IPlugin Plugin;
      public Delegate Handler;

      public PluginHandler(IPlugin plugin, Delegate handler)
      {
        Plugin = plugin;
        Handler = handler;
      }
    }

    #region Events

    public event EventHandler SignedInChanged;
    public event EventHandler AccountListModified;
    public event EventHandler<AvailableStatusEventArgs> AvailableStatusChanged;
    public event EventHandler<InternalEventArgs> InternalEvent;
    public event EventHandler<PreferencesUpdatedEventArgs> PreferencesUpdated;
    public event EventHandler Started;
    #endregion

    #region Protocols

    /// <summary>This method is used to create an instance of a
    /// protocol plugin.</summary>
    /// <param name="info">The name and location of plugin to load.</param>
    /// <returns>A fully initialized protocol plugin.</returns>
    public IProtocolPlugin LoadProtocolPlugin(ShaimProtocolInfo info)
    {
      // If it's already loaded, no need to load it again.
      if (info.Plugin != null) {
        return info.Plugin;
      }

      IProtocolPlugin  ipp = CreatePluginInstance<IProtocolPlugin>(info.PluginInfo);

      // A failed creation is not cached, so the next call tries to create the plugin again.
      if (ipp != null) {
        info.Plugin = ipp;
      }

      return ipp;
    }

    /// <summary>
    /// Gets a list of all <see cref="IProtocolPlugin"/> plugins that can be
    /// instantiated and activated.
    /// </summary>
    /// <returns>Returns a list of <see cref="IProtocolPlugin"/> objects
    ///          that can be instantiated.</returns>
    public ReadOnlyCollection<ShaimProtocolPluginInfo> ListInstalledProtocolPlugins()
    {
      List<ShaimProtocolPluginInfo> protoPluginInfo = new List<ShaimProtocolPluginInfo>();
      // Only protocol plugin entries are kept. Other plugin kinds in the dictionary are skipped.
      foreach (ShaimPluginInfo info in pluginInfoDictionary.Values) {
        ShaimProtocolPluginInfo spi = info as ShaimProtocolPluginInfo;
        if (spi != null) {
          protoPluginInfo.Add(spi);
        }
      }
      return new ReadOnlyCollection<ShaimProtocolPluginInfo>(protoPluginInfo);
    }

    private void DisconnectAllProtocols()
    {
      // Protocols are signed out by broadcasting an event rather than by calling each plugin.
      RaiseShaimEvent(new ShaimSignOutEvent());
    }
    #endregion

    #region Proxy Server
    /// <summary>
    /// Opens a TCP connection to host:port, either directly or through the configured proxy. The
    /// result goes to callback(Socket, string), with an empty string on success and an error text
    /// otherwise. For any proxy type other than None and Socks5, the callback gets the socket
    /// connected to the proxy and no handshake is done.
    /// </summary>
    public void ConnectThroughGlobalProxy(string host, int port, Delegate callback)
    {
      if (callback == null) {
        throw new ArgumentNullException("callback", FindString("argumentNullException"));
      } else {
        ParameterInfo[] pi = callback.Method.GetParameters();
        // The callback is invoked later through DynamicInvoke with (Socket, string). Checking its
        // signature here makes a mismatch fail now instead of inside an asynchronous socket
        // callback.
        if (pi.Length != 2 || pi[0].ParameterType != typeof(Socket) || pi[1].ParameterType != typeof(string)) {
          throw new ArgumentException(FindString("proxyBadDelegate"));
        }
      }

      SocketConnectionData scdata = new SocketConnectionData(host, port, callback);
      // The socket is created for IPv4. ConnectToIPAddress replaces it if the resolved address
      // belongs to another family.
      scdata.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

      // If the Shaim core is not in Socks5 or Connect mode, there is no proxy server.  Attempt to conenct
      // directly to the remote host, by placing it in Server.
      string server;
      if (GlobalProxySetting.ProxyType == ShaimProxyType.None) {
        server = scdata.Server;
      } else {
        server = GlobalProxySetting.Server;
      }

      // Check if the server is a valid IP Address
      IPAddress address = null;
      // A literal address skips DNS entirely.
      if (IPAddress.TryParse(server, out address)) {
        ConnectToIPAddress(scdata, address);
      }
      // Or at least "look" valid
      else {
        // There's no HostName that actually validates to IPHostEntry, but this is what's used.
        try {
          Dns.BeginGetHostEntry(server, CreateGPSEndDnsLookup, scdata);
        } catch (SocketException ex) {
          string err = "Cannot connect to DNS service:" + Environment.NewLine + ex.Message;
          // From here on errors go to the callback, not to the caller, matching the asynchronous
          // paths.
          callback.DynamicInvoke(scdata.Socket, err);
        }
      }
    }

    private void CreateGPSEndDnsLookup(IAsyncResult res)
    {
      SocketConnectionData scd = res.AsyncState as SocketConnectionData;

      IPHostEntry ihe = null;
      string err = string.Empty;
      try {
        ihe = Dns.EndGetHostEntry(res);
      } catch (SocketException ex) {
        err = ex.Message;
      }

      if (ihe == null || ihe.AddressList == null || ihe.AddressList.Length == 0) {
        // First DNS method failed for whatever reason, so fall back
        // on the synchronous method, tested for reliability
        LogMessage(null, ShaimLogLevel.Warning, stringTable.GetString("proxyFallbackDnsMethod"));

        // Any error from the asynchronous lookup is discarded. Only the fallback's error is
        // reported.
        err = string.Empty;
        try {
          ihe = new IPHostEntry();
          if (scd != null) {
            // This resolves the same name as the first lookup: the proxy when one is set,
            // otherwise the target host.
            ihe.AddressList = Dns.GetHostAddresses(GlobalProxySetting.ProxyType == ShaimProxyType.None ? scd.Server : GlobalProxySetting.Server);
          }
          if (ihe.AddressList == null || ihe.AddressList.Length == 0) {
            // An empty result becomes an exception so that both failure kinds share one reporting
            // path.
            throw new InvalidDataException();
          }
        } catch (SocketException ex) {
          err = "Cannot resolve server:" + Environment.NewLine + ex.Message;
        } catch (InvalidDataException) {
          err = "Cannot resolve server:" + Environment.NewLine + "Dns.GetHostAddresses returned no entries";
        }

        if (!string.IsNullOrEmpty(err) && scd != null) {
          scd.Callback.DynamicInvoke(scd.Socket, err);
          return;
        }
      }

      // Only the first resolved address is tried. The other entries are never attempted.
      ConnectToIPAddress(scd, ihe.AddressList[0]);
    }

    private void ConnectToIPAddress(SocketConnectionData scd, IPAddress address)
    {
      int port = 0;
      // With a proxy, the socket goes to the proxy's port. The target port is sent later in the
      // SOCKS5 request.
      if (GlobalProxySetting.ProxyType != ShaimProxyType.None) {
        port = GlobalProxySetting.Port;
      } else if (scd != null) {
        port = scd.Port;
      }

      IPEndPoint endpoint = new IPEndPoint(address, port);
      try {
        if (scd != null) {
          // The socket is made before the server's address is known: make it again for an address of another family
          if (scd.Socket.AddressFamily != address.AddressFamily) {
            scd.Socket.Close();
            scd.Socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
          }
          scd.Socket.BeginConnect(endpoint, CreateGPSEndInitialConnection, scd);
        }
      } catch (SocketException ex) {
        string err = "Cannot connect to server:" + Environment.NewLine + ex.Message;
        if (scd != null) {
          scd.Callback.DynamicInvoke(scd.Socket, err);
        }
      }
    }

    private void CreateGPSEndInitialConnection(IAsyncResult res)
    {
      SocketConnectionData scd = null;
      string err = null;
      try {
        scd = res.AsyncState as SocketConnectionData;
        if (scd != null) {
          // EndConnect throws on a failed connect, which sets err.
          scd.Socket.EndConnect(res);
        }
      } catch (SocketException cfsex) {
        err = "Can't connect to server: " + Environment.NewLine + cfsex.Message;
      }

      if (!string.IsNullOrEmpty(err)) {
        if (scd != null) {
          scd.Callback.DynamicInvoke(scd.Socket, err);
        }
        return;
      }

      // The SOCKS5 handshake runs synchronously on this callback thread. It chooses a method,
      // optionally sends username and password, then sends CONNECT.
      if (GlobalProxySetting.ProxyType == ShaimProxyType.Socks5) {
        try {
          Socks5AuthType auth = GetSocks5AuthMethod(scd);
          if (auth == Socks5AuthType.AuthMethodRejected) {
            if (scd != null) {
              scd.Socket.Close();
              scd.Callback.DynamicInvoke(scd.Socket, "SOCKS5 authentication mechanism unsupported");
            }
            return;
          } else if (auth != Socks5AuthType.NoAuthentication) {
            if (!SendSocks5Authentication(scd)) {
              if (scd != null) {
                scd.Socket.Close();
                scd.Callback.DynamicInvoke(scd.Socket, "SOCK5 authentication failed, bad username/password");
              }
              return;
            }
          }
          if (!SendSocks5ConnectRequest(scd)) {
            if (scd != null) {
              scd.Socket.Close();
              scd.Callback.DynamicInvoke(scd.Socket, "SOCKS5 connect failed, proxy server failure");
            }
            return;
          }
        } catch (SocketException ex) {
          // The proxy reset or closed the connection during the handshake
          scd.Socket.Close();
          scd.Callback.DynamicInvoke(scd.Socket, "SOCKS5 negotiation failed:" + Environment.NewLine + ex.Message);
          return;
        }
      }

      if (scd != null) {
        // An empty string tells the callback that the socket is ready to use.
        scd.Callback.DynamicInvoke(scd.Socket, "");
      }
    }

    /// <summary>
    /// Sends the SOCKS5 greeting, which is version 5 followed by a count of 2 and the two offered
    /// methods. It returns the method byte the proxy chose.
    /// </summary>
    private static Socks5AuthType GetSocks5AuthMethod(SocketConnectionData scd)
    {
      int sendcount = 4;
      int sent = 0;
      byte[] auth_methods = new byte[sendcount];
      auth_methods[0] = 5;
      auth_methods[1] = 2;
      auth_methods[2] = (byte) Socks5AuthType.NoAuthentication;
      auth_methods[3] = (byte) Socks5AuthType.UsernamePassword;
      // Send may write fewer bytes than asked, so it loops until every byte is out.
      while (sent < sendcount) {
        sent += scd.Socket.Send(auth_methods, sent, sendcount - sent, SocketFlags.None);
      }

      int recvcount = 2;
      int recvd = 0;
      byte[] servreply = new byte[recvcount];
      while (recvd < recvcount) {
        int received = scd.Socket.Receive(servreply, recvd, recvcount - recvd, SocketFlags.None);
        // Zero bytes means the peer closed the connection. It is raised as a reset so the caller's
        // SocketException handler covers it.
        if (received == 0) {
          throw new SocketException((int) SocketError.ConnectionReset);
        }
        recvd += received;
      }

      // Byte 0 is the version and is not checked.
      return (Socks5AuthType) servreply[1];
    }

    /// <summary>
    /// Builds the username/password sub-negotiation: 01, user length, user, pass length, pass. For
    /// example, user "ab" and pass "xyz" give 3+2+3 = 8 bytes.
    /// </summary>
    private bool SendSocks5Authentication(SocketConnectionData scd)
    {
      int usercount = Encoding.ASCII.GetByteCount(GlobalProxySetting.Username);
      int passcount = Encoding.ASCII.GetByteCount(GlobalProxySetting.Password);

      int totalcount = 3 + usercount + passcount;
      int sent = 0;
      byte[] auth_details = new byte[totalcount];
      auth_details[0] = 1;
      auth_details[1] = (byte) usercount;
      Array.ConstrainedCopy(Encoding.ASCII.GetBytes(GlobalProxySetting.Username), 0, auth_details, 2, usercount);
      auth_details[2 + usercount] = (byte) passcount;
      Array.ConstrainedCopy(Encoding.ASCII.GetBytes(GlobalProxySetting.Password), 0, auth_details, 3 + usercount, passcount);

      while (sent < totalcount) {
        sent += scd.Socket.Send(auth_details, sent, totalcount - sent, SocketFlags.None);
      }

      int recvcount = 2;
      int recvd = 0;
      byte[] servreply = new byte[recvcount];
      while (recvd < recvcount) {
        int received = scd.Socket.Receive(servreply, recvd, recvcount - recvd, SocketFlags.None);
        if (received == 0) {
          throw new SocketException((int) SocketError.ConnectionReset);
        }
        recvd += received;
      }

      // A status byte of 0 means accepted. Any other value is treated as a rejection.
      return servreply[1] == 0;
    }

    /// <summary>
    /// Builds the CONNECT request: 05 01 00, an address type, the address, then a 2-byte port. The
    /// target is resolved locally when possible and sent as IPv4 (type 1) or IPv6 (type 4).
    /// Otherwise the name itself is sent (type 3) for the proxy to resolve.
    /// </summary>
    private static bool SendSocks5ConnectRequest(SocketConnectionData scd)
    {
      IPAddress address = null;
      try {
        address = Dns.GetHostEntry(scd.Server).AddressList[0];
      } catch (FormatException) {
        // noop
      } catch (SocketException) {
        // Not resolvable here: the proxy is sent the name
      } catch (IndexOutOfRangeException) {
        // No address for it here either
      }

      int sent = 0;

      int hostcount;
      if (address == null) {
        // One length byte plus the ASCII bytes of the name.
        hostcount = 1 + Encoding.ASCII.GetByteCount(scd.Server);
      } else {
        if (address.AddressFamily == AddressFamily.InterNetwork) {
          hostcount = 4;
        } else {
          hostcount = 16;
        }
      }

      // The 6 is four header bytes plus two port bytes. For example, an 11-byte name gives
      // hostcount 12 and count 18, and count-7 = 11 goes into the length byte.
      int count = 6 + hostcount;
      byte[] connect_request = new byte[count];
      connect_request[0] = 5;
      connect_request[1] = 1;
      connect_request[2] = 0;
      if (address == null) {
        connect_request[3] = 3;
        connect_request[4] = (byte) (count - 7);
        Array.ConstrainedCopy(Encoding.ASCII.GetBytes(scd.Server), 0, connect_request, 5, count - 7);
      } else {
        if (address.AddressFamily == AddressFamily.InterNetwork) {
          connect_request[3] = 1;
          Array.ConstrainedCopy(address.GetAddressBytes(), 0, connect_request, 4, count - 6);
        } else {
          connect_request[3] = 4;
          Array.ConstrainedCopy(address.GetAddressBytes(), 0, connect_request, 4, count - 6);
        }
      }
      // The port is in network byte order. For example, 1080 = 0x0438 becomes 0x04 followed by
      // 0x38.
      connect_request[count - 2] = (byte) ((scd.Port & 0xFF00) >> 8);
      connect_request[count - 1] = (byte) (scd.Port & 0x00FF);

      while (sent < count) {
        sent += scd.Socket.Send(connect_request, sent, count - sent, SocketFlags.None);
      }

      byte[] servreply = new byte[256];
      // Reads once into a buffer big enough for any reply. Only the reply code in byte 1 is
      // checked, and 0 means success.
      return scd.Socket.Receive(servreply) > 1 && servreply[1] == 0x00;
    }

    /// <summary>
    /// Carries state through the asynchronous DNS and connect callbacks. Only Socket changes after
    /// construction.
    /// </summary>
    private class SocketConnectionData
    {
      private int _port;
      private Socket _socket;
      private Delegate _callback;

      public string Server
      {
        get
        {
          return _server;
        }
      }

      public int Port
      {
        get
        {
          return _port;
        }
      }

      public Socket Socket
      {
        get
        {
          return _socket;
        }
        set
        {
          _socket = value;
        }
      }

      public Delegate Callback
      {
        get
        {
          return _callback;
        }
      }

      private string _server = "";

      public SocketConnectionData(string server, int port, Delegate callback)
      {
        _server = server;
        _port = port;
        _callback = callback;
      }
    }
    #endregion

    #region UI Set

    /// <summary>
    /// This method is used to load the selected UISet and make it the default.
    /// </summary>
    /// <remarks>If the default UISet cannot be loaded, the DefaultUI is loaded and set
    /// as the PersistantUISet.</remarks>
    private void LoadUISet()
    {
      // The UI set is loaded only once. A later call keeps the one already loaded.
      if (_uiset != null) {
        return;
      }

      //First get the UISetVersion. If asking for non-existent version, default to DefaultUI.
      string uiset = LoadSetting(CORESETTINGS, "UISet", DEFAULTUISET);

      // Peform a little validation -- is the UISet within our originally-loaded pluginInfoDictionary?
      string plugindll = string.Format(CultureInfo.InvariantCulture, UIPluginPathFormat, ShaimDir, uiset, Path.DirectorySeparatorChar);
      // The DLL must exist on disk and also be in the plugin cache built at startup.
      if (!File.Exists(plugindll) || !PluginInfoCache.ContainsKey(plugindll)) {
        // Whine about trying to load a nonexistent UI
        if (uiset != DEFAULTUISET) {
          // See if the defaultuiset is present and loaded
          plugindll = string.Format(CultureInfo.InvariantCulture, UIPluginPathFormat, ShaimDir, DEFAULTUISET, Path.DirectorySeparatorChar);
          if (!File.Exists(plugindll) || !PluginInfoCache.ContainsKey(plugindll)) {
            LogMessage(null, ShaimLogLevel.Error, stringTable.GetString("pluginCantFindUIPlugin"), plugindll);
            return;
          }
        }
      }

      // Do the actual loading
      ShaimUIPluginInfo info = PluginInfoCache[plugindll] as ShaimUIPluginInfo;
      if (info != null) {
        // A cache entry that is not a UI plugin leaves _uiset null.
        _uiset = CreatePluginInstance<IUIPlugin>(info);
      }
    }

    /// <summary>This method is used to unload the currently active UISet.</summary>
    private void UnloadUISet()
    {
      if (_uiset != null) {
        _uiset.Dispose();
      }
    }

    public IUIPlugin UISet
    {
      get { return _uiset; }
    }
    #endregion
  }
}
