namespace renvevio.shaim.Utilities
{
  /// <summary>The method byte of a SOCKS5 server's reply to the greeting.</summary>
  public enum Socks5AuthType : byte
  {
    NoAuthentication = 0x00,
    UsernamePassword = 0x02,
    /// <summary>
    /// The server accepted none of the methods offered in the greeting.
    /// </summary>
    AuthMethodRejected = 0xFF
  }
}
