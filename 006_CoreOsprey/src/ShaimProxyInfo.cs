namespace renvevio.shaim
{
	/// <summary>
	/// Defines the configuration of a hook to a proxy server
	/// </summary>
	public class ShaimProxyInfo
	{
		private ShaimProxyType _type;
		/// <summary>
		/// Strings start empty rather than null, so readers can use them without null checks. Port
		/// starts at 0 and ProxyType at the enum's default.
		/// </summary>
		private string _server = "";
		private int _port;
		private string _username = "";
		private string _password = "";
		/// <summary>
		/// The type of proxy server invoked
		/// </summary>
		public ShaimProxyType ProxyType
		{
			// All setters are internal, so outside this assembly a proxy configuration can only be
			// read.
			get { return _type; }
			internal set { _type = value; }
		}
		/// <summary>
		/// Server to proxy the connection through
		/// </summary>
		public string Server
		{
			get { return _server; }
			internal set { _server = value; }
		}
		/// <summary>
		/// Port for the proxied session
		/// </summary>
		public int Port
		{
			get { return _port; }
			internal set { _port = value; }
		}
		/// <summary>
		/// Username for the proxy server
		/// </summary>
		public string Username
		{
			get { return _username; }
			internal set { _username = value; }
		}
		/// <summary>
		/// Password for the proxy server
		/// </summary>
		public string Password
		{
			get { return _password; }
			internal set { _password = value; }
		}
	}
}
