/*
 * Drives one client connection to an XMPP server through a state machine. It gets a socket from
 * the owning session and opens an XML stream. It then upgrades the stream with STARTTLS,
 * authenticates through a SASL negotiator and binds a resource. After that it hands every incoming
 * element to a list of dispatchers. Each completed read of the AsyncXmlReader enters
 * xmlReader_ReadComplete, which acts on connectionState and then requests the next read unless the
 * connection was closed. The stream is restarted after TLS and after SASL success, each time with
 * a new reader and writer over baseStream, and a static helper resolves a host and connects an
 * IPv4 TCP socket, reporting the socket and an error text to a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using renvevio.JabberLib.Delegates;
using renvevio.JabberLib.Dispatchers;
using renvevio.JabberLib.ProtocolElements;
using renvevio.JabberLib.ProtocolElements.IqElements;
using renvevio.JabberLib.Utility;

namespace renvevio.JabberLib.Connection
{
    /// <summary>
    /// Represents a connection to an XMPP server and implements functionality
    /// for logging in and interacting with the server.
    /// </summary>
    public class XmppConnection
    {
        #region Public API

        /// <summary>
        /// Creates a connection to the specified host and port.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="server"></param>
        /// <param name="port"></param>
        public XmppConnection(Session parent, string server, int port)
        {
            // Only stores the target; no socket is opened until ConnectToServer is called.
            this.parent = parent;
            this.server = server;
            this.port = port;
        }

        /// <summary>
        /// Begins the process of connecting to the server.
        /// </summary>
        public void ConnectToServer()
        {
            // A connection that is open or still in progress is torn down first, so a repeated
            // call starts over instead of running two handshakes over one set of fields.
            if (this.baseStream != null || this.State != ConnectionState.Disconnected)
                Disconnect();

            // The state moves to Connecting before the factory is called.
            // ProxiedSocketFactoryResult ignores errors once the state is Disconnected, so a
            // factory that fails at once must still find an attempt in progress to report
            // SocketFailure.
            this.ChangeConnectionState(ConnectionState.Connecting);
            // The owning session supplies the socket; the outcome arrives in
            // ProxiedSocketFactoryResult, where a non-empty message means failure.
            this.parent.ProxiedSocketFactory(this.server, this.port, new ProxiedSocketFactoryResultHandler(this.ProxiedSocketFactoryResult));
        }

        /// <summary>
        /// Disconnects from the server and cleans up connection resources.
        /// </summary>
        public void Disconnect()
        {
            // The state is set before anything is closed. A read completion caused by the closing
            // then finds Disconnected and neither reports a failure nor requests another read. The
            // event fires even when the state was already Disconnected.
            this.ChangeConnectionState(ConnectionState.Disconnected);

            if (this.baseStream != null)
            {
                // Reader and writer were created with CloseInput and CloseOutput false, so closing
                // them leaves the stream open and baseStream.Close does the actual shutdown.
                if (this.xmlReader != null)
                {
                    this.xmlReader.Close();
                    this.xmlReader = null;
                }
                if (this.xmlWriter != null)
                {
                    this.xmlWriter.Close();
                    this.xmlWriter = null;
                }

                // After TLS, baseStream is the SslStream, which owns the NetworkStream, which in
                // turn owns the socket, so this one close releases the whole chain.
                this.baseStream.Close();
                this.baseStream.Dispose();
                this.baseStream = null;
            }
        }

        /// <summary>
        /// Sends an XMPP element to the server.
        /// </summary>
        /// <param name="element">The XMPP element to send</param>
        public void SendXmppElement(Element element)
        {
            // Elements sent while disconnected, or before the first writer exists, are dropped
            // without error.
            if (this.State == ConnectionState.Disconnected || this.xmlWriter == null)
                return;

            string serialize = element.ToString();
            // the reader's thread answers the server while another thread may still be flushing
            lock (this)
            {
                // WriteRaw emits the serialized text unchanged, so ToString must already yield
                // well-formed, escaped XML. Flush pushes it to the socket at once instead of
                // leaving it in the writer's buffer.
                this.xmlWriter.WriteRaw(serialize);
                this.xmlWriter.Flush();
            }
        }

        /// <summary>
        /// Adds a dispatcher to the underlying connection.
        /// </summary>
        /// <param name="dispatcher">The dispatcher to add.</param>
        public void AddDispatcher(IDispatcher dispatcher)
        {
            // The list is also the lock held by DispatchElement, so no dispatcher is added while
            // an element is being routed. Monitor locks are reentrant, so Initialize may itself
            // call AddDispatcher or RemoveDispatcher on this thread, as SessionDispatcher does.
            lock (this.dispatchers)
            {
                // Adding a dispatcher that is already present does nothing, so its Initialize runs
                // only on the first add.
                if (!this.dispatchers.Contains(dispatcher))
                {
                    this.dispatchers.Add(dispatcher);
                    // Initialize runs once the dispatcher is in the list and while the lock is
                    // held; a RosterDispatcher, for example, sends its roster request here.
                    dispatcher.Initialize();
                }
            }
        }

        /// <summary>
        /// Removes a dispatcher from the underlying connection.
        /// </summary>
        /// <param name="dispatcher">The dispatcher to remove.</param>
        public void RemoveDispatcher(IDispatcher dispatcher)
        {
            lock (this.dispatchers)
            {
                // Removing a dispatcher that was never added does nothing.
                if (this.dispatchers.Contains(dispatcher))
                    this.dispatchers.Remove(dispatcher);
            }
        }

        /// <summary>
        /// Connects a socket directly to the specified host and port.
        /// </summary>
        /// <param name="host">The host to connect to.</param>
        /// <param name="port">The port to connect to.</param>
        /// <param name="callback">A delegate taking a Socket and a string, called when the connection completes.</param>
        public static void DirectSocketConnectionFactory(string host, int port, Delegate callback)
        {
            // Behaves exactly like CreateDirectConnectSocket, including the check of the
            // callback's signature.
            CreateDirectConnectSocket(host, port, callback);
        }

        /// <summary>
        /// Creates a socket and begins connecting it directly to the specified host and port.
        /// </summary>
        /// <param name="host">The host to connect to.</param>
        /// <param name="port">The port to connect to.</param>
        /// <param name="callback">A delegate taking a Socket and a string, called when the connection completes.</param>
        public static void CreateDirectConnectSocket(string host, int port, Delegate callback)
        {
            // The callback is an untyped Delegate invoked with DynamicInvoke, so its signature is
            // checked by reflection. Any other shape is rejected here with an ArgumentException
            // instead of failing later inside an asynchronous callback.
            ParameterInfo[] parameters = callback.Method.GetParameters();
            if (parameters.Length != 2 || parameters[0].ParameterType != typeof(Socket) || parameters[1].ParameterType != typeof(string))
            {
                throw new ArgumentException("Callback delegate must take a Socket and a string as its parameters");
            }

            SocketConnectionData data = new SocketConnectionData();
            data.Callback = callback;
            data.Port = port;
            data.Server = host;
            // The socket is IPv4 only, which is why the DNS step prefers an IPv4 address.
            data.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                // Resolution continues asynchronously in CreateDCSEndDnsLookup with data as its
                // state. Only a SocketException raised while starting the lookup reaches the
                // callback synchronously, on the caller's thread.
                Dns.BeginGetHostEntry(data.Server, new AsyncCallback(CreateDCSEndDnsLookup), data);
            }
            catch (SocketException sockex)
            {
                string message = "Cannot connect to DNS service: " + sockex.Message;
                callback.DynamicInvoke(data.Socket, message);
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Occurs when the connection fails.
        /// </summary>
        public event ConnectionFailedHandler ConnectionFailed;

        /// <summary>
        /// Occurs when the connection state changes.
        /// </summary>
        public event ConnectionUpdatedHandler ConnectionUpdated;

        /// <summary>
        /// Occurs when the connection has been fully established.
        /// </summary>
        public event ConnectionFinishedHandler ConnectionFinished;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the server being connected to.
        /// </summary>
        public string Server { get { return this.server; } }

        /// <summary>
        /// Gets the port being connected to on the server.
        /// </summary>
        public int Port { get { return this.port; } }

        /// <summary>
        /// Gets the connection state of the underlying connection.
        /// </summary>
        public ConnectionState State { get { return this.connectionState; } }

        /// <summary>
        /// Gets the session that owns this connection.
        /// </summary>
        internal Session Parent { get { return this.parent; } }

        /// <summary>
        /// Gets the stream features advertised after authentication.
        /// </summary>
        internal FeaturesElement StreamFeatures { get { return this.liveStreamFeatures; } }
        #endregion

        #region Protected Methods
        protected internal void OnConnectionFinished()
        {
            if (this.ConnectionFinished != null)
                this.ConnectionFinished(this, new EventArgs());
        }

        protected internal void OnConnectionFailed(ConnectionFailureReason reason)
        {
            if (this.ConnectionFailed != null)
                this.ConnectionFailed(this, new ConnectionFailedEventArgs(reason));
        }

        /// <summary>
        /// Every call raises ConnectionUpdated with both values, even when they are equal; for
        /// example, Disconnect on an idle connection reports Disconnected to Disconnected.
        /// </summary>
        protected internal void ChangeConnectionState(ConnectionState newState)
        {
            ConnectionState oldState = this.connectionState;
            this.connectionState = newState;
            if (this.ConnectionUpdated != null)
                this.ConnectionUpdated(this, new ConnectionUpdatedEventArgs(oldState, newState));
        }

        /// <summary>
        /// Second step of CreateDirectConnectSocket: it finishes the DNS lookup, picks an address
        /// and starts the TCP connect, and each failure becomes a message for the callback.
        /// </summary>
        protected static void CreateDCSEndDnsLookup(IAsyncResult res)
        {
            SocketConnectionData data = null;
            IPHostEntry hostEntry = null;
            try
            {
                data = res.AsyncState as SocketConnectionData;
                // EndGetHostEntry rethrows any lookup error, such as an unknown host, which lands
                // in the catch below.
                hostEntry = Dns.EndGetHostEntry(res);
            }
            catch (Exception ex)
            {
                string message = "Cannot resolve server: " + ex.Message;
                data.Callback.DynamicInvoke(data.Socket, message);
                return;
            }

            // the socket is IPv4: take the name's first address of that family, where it has one
            IPAddress address = Array.Find(hostEntry.AddressList, a => a.AddressFamily == data.Socket.AddressFamily) ?? hostEntry.AddressList[0];
            IPEndPoint endpoint = new IPEndPoint(address, data.Port);

            try
            {
                // Any exception raised while starting the connect is reported through the callback
                // rather than thrown.
                data.Socket.BeginConnect(endpoint, new AsyncCallback(CreateDCSEndInitialConnection), data);
            }
            catch (Exception ex)
            {
                string message = "Cannot connect to server: " + ex.Message;
                data.Callback.DynamicInvoke(data.Socket, message);
            }
        }

        /// <summary>
        /// Final step: EndConnect rethrows any connect error. On success the callback receives the
        /// socket and an empty string, which ProxiedSocketFactoryResult reads as success.
        /// </summary>
        protected static void CreateDCSEndInitialConnection(IAsyncResult res)
        {
            SocketConnectionData data = null;
            try
            {
                data = res.AsyncState as SocketConnectionData;
                data.Socket.EndConnect(res);
                data.Callback.DynamicInvoke(data.Socket, "");
            }
            catch (Exception ex)
            {
                string message = "Can't connect to server: " + ex.Message;
                data.Callback.DynamicInvoke(data.Socket, message);
            }
        }
        #endregion

        #region Private Methods
        private void ProxiedSocketFactoryResult(Socket sock, string errormsg)
        {
            if (!String.IsNullOrEmpty(errormsg))
            {
                // An error that arrives after Disconnect was called is dropped, so a cancelled
                // attempt raises no ConnectionFailed.
                if (this.State != ConnectionState.Disconnected)
                {
                    Logging.LogString("Could not connect socket: {0}", errormsg);
                    OnConnectionFailed(ConnectionFailureReason.SocketFailure);
                    Disconnect();
                }
                return;
            }

            ChangeConnectionState(ConnectionState.Negotiating);

            // The stream owns the socket, so closing baseStream later also closes the socket.
            this.baseStream = new NetworkStream(sock, true);
            InitializeReaderWriter();
            // The first read is already pending when the stream header goes out, and the server's
            // header and features are handled by xmlReader_ReadComplete in the Negotiating state.
            this.xmlReader.ReadAsync();
            SendXmppElement(StreamElement.Create(parent.JID.Domain));
        }

        /// <summary>
        /// Initializes the Xml streaming reader and writer objects.
        /// </summary>
        private void InitializeReaderWriter()
        {
            // Called at each XML stream start: after the TCP connect, after TLS and after SASL
            // success. Each restarted stream is a new XML document, so the old reader and writer
            // are discarded and new ones start at its root.
            if (this.xmlReader != null)
                this.xmlReader.Close();
            if (this.xmlWriter != null)
                this.xmlWriter.Close();


            XmlReaderSettings xmlSettings = new XmlReaderSettings();
            // CloseInput and CloseOutput are false so that closing this reader or writer at the
            // next restart leaves baseStream open for the next pair.
            xmlSettings.CloseInput = false;
            xmlSettings.IgnoreProcessingInstructions = true;
            // Whitespace between elements produces no nodes, so the handlers below meet elements
            // only.
            xmlSettings.IgnoreWhitespace = true;
            this.xmlReader = new AsyncXmlReader(this.baseStream, xmlSettings);
            // Each reader reports to xmlReader_ReadComplete, and every further read has to be
            // requested explicitly with ReadAsync.
            this.xmlReader.ReadComplete += xmlReader_ReadComplete;

            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.CloseOutput = false;
            writerSettings.OmitXmlDeclaration = false;
            this.xmlWriter = XmlWriter.Create(this.baseStream, writerSettings);
        }

        void xmlReader_ReadComplete(object sender, ReadCompleteEventArgs e)
        {
            if (!e.Result)
            {
                // the stream has ended: stop reading
                if (State != ConnectionState.Disconnected)
                {
                    // Only an unexpected end counts as a failure; after Disconnect the closed
                    // stream ends quietly.
                    OnConnectionFailed(ConnectionFailureReason.SocketFailure);
                    Disconnect();
                }
                return;
            }
            // Normal order: Negotiating (features, send starttls), Securing (proceed, TLS
            // handshake), Authenticating (new features, SASL exchange), Binding (new features,
            // bind), Connected (dispatch). An element the current state does not expect is skipped
            // and reading continues.
            switch (this.connectionState)
            {
                case ConnectionState.Negotiating:
                    {
                        // The stream header is read first, and the element built next is expected
                        // to be the features the server sends after it.
                        StreamElement streamStart = new StreamElement(new Element(this.xmlReader.Base)); 
                        Element xml = new Element(this.xmlReader.Base);
                        if (xml.Name == "stream:features")
                        {
                            // These first features are stored, but STARTTLS is requested whatever
                            // they advertise.
                            this.initialStreamFeatures = new FeaturesElement(xml);
                            ChangeConnectionState(ConnectionState.Securing);
                            // The state changes before starttls is sent so that the server's
                            // proceed or failure reply is handled in the Securing case.
                            SendXmppElement(StartTlsElement.Create());
                        }
                    }
                    break;

                case ConnectionState.Securing:
                    {
                        Element xml = new Element(this.xmlReader.Base);
                        if (xml.Name == "proceed")
                        {
                            // The TLS handshake runs over the same baseStream that carried the
                            // plain XML.
                            TlsInitializer tls = new TlsInitializer(this.server, this.baseStream);
                            tls.TlsFailure += delegate(object sender2, EventArgs args2)
                                {
                                    OnConnectionFailed(ConnectionFailureReason.TLSFailure);
                                    Disconnect();
                                };
                            // Runs on the handshake's callback thread. The secured stream replaces
                            // baseStream, and a fresh reader and writer over it start the second
                            // XML stream, which the server answers in the Authenticating state.
                            tls.TlsInitialized += delegate(object sender2, EventArgs args2)
                                {
                                    this.baseStream = tls.SecuredStream;
                                    InitializeReaderWriter();
                                    ChangeConnectionState(ConnectionState.Authenticating);
                                    this.xmlReader.ReadAsync();
                                    SendXmppElement(StreamElement.Create(parent.JID.Domain));
                                };
                            tls.InitializeTls();
                            // Returning skips the ReadAsync at the end, so no XML read is pending
                            // on the plain stream while TLS bytes flow over it; reading resumes in
                            // the TlsInitialized handler.
                            return;
                        }
                        else if (xml.Name == "failure")
                        {
                            OnConnectionFailed(ConnectionFailureReason.TLSFailure);
                            Disconnect();
                        }
                    }
                    break;

                case ConnectionState.Authenticating:
                    {
                        // A null negotiator means the restarted stream's header and features are
                        // still to come; once it exists, every element goes to the SASL exchange.
                        if (this.negotiator == null)
                        {
                            StreamElement streamStart = new StreamElement(new Element(this.xmlReader.Base));
                            Element xml = new Element(this.xmlReader.Base);
                            if (xml.Name == "stream:features")
                            {
                                this.authStreamFeatures = new FeaturesElement(xml);
                                // The negotiator gets this connection, and its outcome arrives in
                                // SaslNegotiationSucceeded or SaslNegotiationFailed.
                                this.negotiator = new SASLNegotiator(this);
                                this.negotiator.NegotiationFailed += this.SaslNegotiationFailed;
                                this.negotiator.NegotiationSucceeded += this.SaslNegotiationSucceeded;
                                this.negotiator.StartNegotiation(this.authStreamFeatures);
                            }
                        }
                        else
                        {
                            // Every element goes to the negotiator until it reports an outcome.
                            this.negotiator.DataReceived(new Element(this.xmlReader.Base));
                        }
                    }
                    break;

                case ConnectionState.Binding:
                    {
                        Element xml = new Element(this.xmlReader.Base);
                        // SaslNegotiationSucceeded enters Binding and sends a new stream header.
                        // The server's reply header is checked here, and its features are read
                        // right after it.
                        if (xml.Name == "stream:stream")
                        {
                            // new stream, just parse the features element, either send a bind request or just finish
                            Element feat = new Element(this.xmlReader.Base);
                            if (feat.Name == "stream:features")
                            {
                                this.liveStreamFeatures = new FeaturesElement(feat);
                                // Servers that do not offer resource binding go straight to
                                // Connected.
                                if (this.liveStreamFeatures.IsBindingSupported)
                                {
                                    // Asks for the resource from the session's Jid; the server's
                                    // reply is handled by the iq branch below.
                                    SendXmppElement(IqBindElement.Create(parent.JID.Resource));
                                }
                                else
                                {
                                    ChangeConnectionState(ConnectionState.Connected);
                                    OnConnectionFinished();
                                }
                            }
                        }
                        else if (xml.Name == "iq")
                        {
                            // iq response, if it's a result, we are good to go.  If it's an error it's unrecoverable
                            IqElement response = new IqElement(xml);
                            if (response.Type == IqType.Result)
                            {
                                Element bindresultEl = null;
                                foreach (Element child in response.Children)
                                {
                                    if (child.Name == "bind")
                                    {
                                        bindresultEl = child;
                                        break;
                                    }
                                }
                                if (bindresultEl != null)
                                {
                                    string fulljid = bindresultEl.Children[0].Value;
                                    parent.JID.Resource = Jid.GetJidSection(fulljid, JidPart.Resource);
                                }
                                // Connected is set before the event, so handlers see the final
                                // state. The SessionDispatcher is added last, and its Initialize
                                // then starts session setup or installs the message and roster
                                // dispatchers.
                                ChangeConnectionState(ConnectionState.Connected);
                                OnConnectionFinished();
                                AddDispatcher(new SessionDispatcher(this));
                            }
                            else if (response.Type == IqType.Error)
                            {
                                foreach (Element child in response.Children)
                                {
                                    if (child.Name == "error")
                                    {
                                        string code = child.Children[0].Name;
                                        break;
                                    }
                                }
                                OnConnectionFailed(ConnectionFailureReason.BindingFailure);
                            }
                        }
                    }
                    break;

                case ConnectionState.Connected:
                    {
                        Element element = new Element(this.xmlReader.Base);
                        // From here on, every element is offered to the dispatchers in order.
                        DispatchElement(element);
                    }
                    break;
            }

            // This runs after the switch, so the read starts on whatever reader the field holds
            // now. If SaslNegotiationSucceeded replaced the reader during this call, the new one
            // is read.
            if (State != ConnectionState.Disconnected)
                this.xmlReader.ReadAsync();
        }

        /// <summary>
        /// On SASL success the stream restarts: the negotiator is dropped, and a new reader and
        /// writer are made over the same stream. The state moves to Binding before the new header
        /// is sent, so the reply is handled in that case. No read is requested here.
        /// </summary>
        protected internal void SaslNegotiationSucceeded(object sender, EventArgs e)
        {
            DisposeSaslNegotiator();
            InitializeReaderWriter();
            ChangeConnectionState(ConnectionState.Binding);
            SendXmppElement(StreamElement.Create(parent.JID.Domain));
        }

        protected internal void SaslNegotiationFailed(object sender, SaslNegotiationFailedEventArgs e)
        {
            DisposeSaslNegotiator();
            OnConnectionFailed(ConnectionFailureReason.SASLFailure);
            Disconnect();
        }

        /// <summary>
        /// Clearing the field matters: a non-null negotiator makes the Authenticating case forward
        /// elements instead of reading new features.
        /// </summary>
        private void DisposeSaslNegotiator()
        {
            if (this.negotiator != null)
            {
                this.negotiator.NegotiationFailed -= this.SaslNegotiationFailed;
                this.negotiator.NegotiationSucceeded -= this.SaslNegotiationSucceeded;
                this.negotiator = null;
            }
        }

        /// <summary>
        /// Dispatchers are tried in the order they were added, and the first to return true
        /// consumes the element. A dispatcher that adds or removes dispatchers inside
        /// DispatchElement must then return true, because the loop returns at once and never
        /// advances over the changed list.
        /// </summary>
        private void DispatchElement(Element element)
        {
            lock (this.dispatchers)
            {
                foreach (IDispatcher dispatcher in this.dispatchers)
                {
                    if (dispatcher.DispatchElement(element))
                        return;
                }
            }
            // Reached only when no dispatcher claimed the element, which is then just logged.
            Logging.LogString("Unhandled element: " + element);
        }
        #endregion

        #region Private Members
        private readonly Session parent;
        private readonly string server;
        private readonly int port;

        /// <summary>
        /// Starts as Disconnected; it is written only through ChangeConnectionState.
        /// </summary>
        protected ConnectionState connectionState = ConnectionState.Disconnected;
        protected TcpClient tcpClient = null;
        /// <summary>
        /// The transport under the reader and writer: first a NetworkStream, then the SslStream
        /// once TLS is up.
        /// </summary>
        protected Stream baseStream = null;
        protected XmlWriter xmlWriter = null;
        protected AsyncXmlReader xmlReader = null;

        #region Server Connection Details
        /// <summary>
        /// Features from the three streams: before TLS, after TLS for SASL, and after
        /// authentication. Only the last is exposed, as StreamFeatures.
        /// </summary>
        private FeaturesElement initialStreamFeatures = null;
        private FeaturesElement authStreamFeatures = null;
        private FeaturesElement liveStreamFeatures = null;
        /// <summary>
        /// Non-null only during the SASL exchange.
        /// </summary>
        private SASLNegotiator negotiator = null;
        #endregion

        #region XMPP Element Dispatchers
        /// <summary>
        /// Also the lock object for adding, removing and dispatching.
        /// </summary>
        private readonly List<IDispatcher> dispatchers = new List<IDispatcher>();
        
        #endregion
        #endregion

        #region Nested Types
        /// <summary>
        /// Secures an existing stream with TLS.
        /// </summary>
        private class TlsInitializer
        {
            private SslStream newStream;
            private readonly string server;
            private readonly Stream clientStream;

            public event EventHandler TlsInitialized;
            public event EventHandler TlsFailure;

            public TlsInitializer(string server, Stream clientStream)
            {
                this.server = server;
                this.clientStream = clientStream;
            }

            public void InitializeTls()
            {
                // The false argument makes the SslStream own the plain stream, so disposing it
                // closes the connection beneath; certificates are judged by
                // ValidateServerCertificate.
                this.newStream = new SslStream(this.clientStream, false, ValidateServerCertificate);
                try
                {
                    // The server name is the host checked against the certificate. No client
                    // certificates are offered, TLS 1.0 to 1.2 are allowed and revocation is
                    // checked. The handshake completes in EndAuthenticate.
                    this.newStream.BeginAuthenticateAsClient(this.server, null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, true, new AsyncCallback(EndAuthenticate), null);
                }
                catch (AuthenticationException authex)
                {
                    Logging.LogString("Caught AuthenticationException in XmppConnection.InitializeTls: {0}", authex);
                    OnTlsFailure();
                }
            }

            public SslStream SecuredStream { get { return this.newStream; } }

            private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                // Any policy error, such as a name mismatch or an untrusted chain, fails the
                // handshake.
                return sslPolicyErrors == SslPolicyErrors.None;
            }

            private void EndAuthenticate(IAsyncResult res)
            {
                try
                {
                    // EndAuthenticateAsClient rethrows a failed handshake, including a rejected
                    // certificate, so both outcomes are raised from this callback.
                    this.newStream.EndAuthenticateAsClient(res);
                    OnTlsInitialized();
                }
                catch (Exception ex)
                {
                    Logging.LogString("Caught exception in TlsInitializer.EndAuthenticate: {0}", ex);
                    OnTlsFailure();
                }
            }

            private void OnTlsFailure()
            {
                if (this.TlsFailure != null)
                    this.TlsFailure(this, new EventArgs());
            }

            private void OnTlsInitialized()
            {
                if (this.TlsInitialized != null)
                    this.TlsInitialized(this, new EventArgs());
            }
        }

        /// <summary>
        /// Holds the state of a direct socket connection attempt.
        /// </summary>
        private class SocketConnectionData
        {
            /// <summary>
            /// Carries one request through the DNS and connect callbacks as their AsyncState.
            /// </summary>
            public Delegate Callback;
            public int Port;
            public string Server;
            public Socket Socket;
        }
        #endregion
    }
}
