using System;

using renvevio.JabberLib.Connection;
using renvevio.JabberLib.Delegates;
using renvevio.JabberLib.Managers;

namespace renvevio.JabberLib
{
    /// <summary>
    /// Represents a single connection to a Jabber server.
    /// </summary>
    public class Session
    {
        #region Member variables
        private readonly string server;
        private readonly int port;
        private readonly string domain;
        private Jid jid;
        private string password;

        private XmppConnection serverConnection;

        private readonly PresenceManager presenceManager;
        private readonly RosterManager rosterManager;
        private readonly MessageManager messageManager;

        private ProxiedSocketFactoryDelegate socketFactory;

        #endregion

        #region Events

        // LoginProgress delegate and event
        public event ConnectionUpdatedHandler LoginProgress;
        /// <summary>
        /// Re-raised with this Session as sender rather than the connection.
        /// </summary>
        protected internal void OnLoginProgress(object sender,
            ConnectionUpdatedEventArgs e)
        {
            if (this.LoginProgress != null)
            {
                LoginProgress(this, e);
            }
        }

        // LoginComplete delegate and event
        public event EventHandler LoginComplete;
        protected internal void OnLoginComplete(object sender, EventArgs e)
        {
            // The sender is expected to be the XmppConnection these handlers were attached to. Any
            // other sender makes connection null here.
            XmppConnection connection = sender as XmppConnection;
            // The handlers are detached before LoginComplete is raised, so later progress from
            // this connection no longer reaches subscribers.
            connection.ConnectionUpdated -= OnLoginProgress;
            connection.ConnectionFinished -= OnLoginComplete;

            if (this.LoginComplete != null)
            {
                LoginComplete(this, e);
            }
        }

        // LoginFailed delegate and event
        public event ConnectionFailedHandler LoginFailed;
        protected internal void OnLoginFailed(object sender,
            ConnectionFailedEventArgs e)
        {
            // On failure all three handlers are detached, so a later Connect with a new connection
            // starts clean.
            XmppConnection connection = sender as XmppConnection;
            connection.ConnectionUpdated -= OnLoginProgress;
            connection.ConnectionFinished -= OnLoginComplete;
            connection.ConnectionFailed -= OnLoginFailed;

            if (this.LoginFailed != null)
            {
                LoginFailed(this, e);
            }
        }
        #endregion

        #region Constructor
        //=======================================================================
        /// <summary>
        /// Contructs a <see cref="Session"/>.
        /// </summary>
        /// <param name="server">Server to connect to.</param>
        /// <param name="domain">Domain to authenticate against.</param>
        /// <param name="port">Port to connect to.</param>
        public Session(string server, string domain, int port)
        {
            this.server = server;
            this.domain = domain;
            this.port = port;

            // The managers get this Session after server, domain and port are set.
            this.presenceManager = new PresenceManager(this);
            this.rosterManager = new RosterManager(this);
            this.messageManager = new MessageManager(this);

            // By default sockets connect directly. ProxiedSocketFactory can replace this before
            // Connect.
            this.socketFactory =
                XmppConnection.DirectSocketConnectionFactory;
        }
        #endregion

        //=======================================================================
        /// <summary>
        /// Connects asynchronously to the server, as part of an existing
        /// Session.
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        public void Connect(string username, string password)
        {
            // An empty resource is passed on to the Jid.
            Connect(username, password, "");
        }

        //=======================================================================
        /// <summary>
        /// Connects asynchronously to the server, as part of an existing
        /// Session.
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        /// <param name="resource">Jabber resource</param>
        public void Connect(string username, string password, string resource)
        {
            // The password is stored for the Password property, which reads null until the first
            // Connect.
            this.password = password;
            this.jid = new Jid(username, this.domain, resource);

            // Each Connect makes a new connection. Handlers are attached before ConnectToServer so
            // no early event is missed.
            this.serverConnection = new XmppConnection(this, server, port);
            this.serverConnection.ConnectionUpdated += new ConnectionUpdatedHandler(OnLoginProgress);
            this.serverConnection.ConnectionFailed += OnLoginFailed;
            this.serverConnection.ConnectionFinished += OnLoginComplete;

            // This returns before login ends. The outcome arrives through LoginProgress,
            // LoginComplete or LoginFailed.
            this.serverConnection.ConnectToServer();
        }

        //=======================================================================
        /// <summary>
        /// Closes the connection asynchronously to the server.
        /// </summary>
        public void Disconnect()
        {
            // Presence goes to Unavailable while the connection is still open, before Disconnect
            // closes it.
            this.Presence.CurrentPresence = ProtocolElements.Presence.Unavailable;

            // Before the first Connect serverConnection is null, and this call throws.
            this.serverConnection.Disconnect();
            // JID reads null from here until the next Connect.
            this.jid = null;
        }

        //=======================================================================
        /// <summary>
        /// Determines whether the Session is connected to the server.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // False before the first Connect.
                if (this.ServerConnection == null)
                    return false;
                return this.ServerConnection.State ==
                    ConnectionState.Connected;
            }
        }

        //=======================================================================
        /// <summary>
        /// The Jabber server this Session is connecting to.
        /// </summary>
        public string Server
        {
            get { return this.server; }
        }

        //=======================================================================
        /// <summary>
        /// The port on the Jabber server that this Session is using.
        /// </summary>
        public int Port
        {
            get { return this.port; }
        }

        //=======================================================================
        /// <summary>
        /// The <see cref="Jid"/> for this Session.
        /// </summary>
        public Jid JID
        {
            get { return this.jid; }
        }

        //=======================================================================
        /// <summary>
        /// The <see cref="renvevio.JabberLib.Managers.PresenceManager">PresenceManager</see>
        /// for this Session.
        /// </summary>
        public PresenceManager Presence
        {
            get { return this.presenceManager; }
        }

        //=======================================================================
        /// <summary>
        /// The <see cref="renvevio.JabberLib.Managers.RosterManager">RosterManager</see>
        /// for this Session.
        /// </summary>
        public RosterManager Roster
        {
            get { return this.rosterManager; }
        }

        //=======================================================================
        /// <summary>
        /// The <see cref="renvevio.JabberLib.Managers.MessageManager">MessageManager</see>
        /// for this Session.
        /// </summary>
        public MessageManager Messages
        {
            get { return this.messageManager; }
        }

        //=======================================================================
        /// <summary>
        /// The <see cref="ProxiedSocketFactoryDelegate"/> that this
        /// Session will use to create its connection sockets.
        /// </summary>
        public ProxiedSocketFactoryDelegate ProxiedSocketFactory
        {
            get { return this.socketFactory; }
            set { this.socketFactory = value; }
        }

        //=======================================================================
        /// <summary>
        /// The password provided to this session at login time.
        /// </summary>
        protected internal string Password
        {
            // Null until Connect is first called.
            get { return this.password; }
        }

        //=======================================================================
        /// <summary>
        /// The <see cref="XmppConnection"/> this Session is using.
        /// </summary>
        protected internal XmppConnection ServerConnection
        {
            get { return this.serverConnection; }
        }
    }
}
