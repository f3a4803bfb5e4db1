using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace renvevio.MsnLib.Utility
{
    /// <summary>
    /// Manages the bidirectional socket connection to a server
    /// </summary>
    public class ServerConnection
    {
        /// <summary>
        /// Size of each socket read. Commands longer than this are assembled across reads in
        /// _fullbuffer.
        /// </summary>
        private const int BUFFERLENGTH = 1500;
        /// <summary>
        /// Shared by all connections and advanced on every read of NextConnectionID.
        /// </summary>
        private static int _nextconnectionid;
        #region Events
        /// <summary>
        /// Occurs when a ServerConnection successfully connects to the constructors host and port.
        /// </summary>
        public event ServerConnectionEventHandler Connected;
        /// <summary>
        /// Occurs when a ServerConnection gets the ConnectionReset socker event.
        /// </summary>
        public event ServerConnectionErrorHandler ConnectionLost;
        /// <summary>
        /// Occurs when a ServerConnection is completely disconnected from the server
        /// </summary>
        public event ServerConnectionEventHandler Disconnected;
        #endregion
        #region Member Variables
        private readonly int _id = -1;
        private readonly Session _parent;
        private readonly ServerConnectionType _type;
        private readonly CommandProcessor _proc;
        private bool _isconnected;
        private bool _isprocessing;
        private bool _isdead;
        private bool _isdisconnecting;
        private string _host;
        private int _port;

        private Socket _sock;
        /// <summary>
        /// Reallocated on every Connect.
        /// </summary>
        private byte[] _receivebuffer = new byte[BUFFERLENGTH];
        private byte[] _payload;
        /// <summary>
        /// Holds received bytes until a full command line, plus its payload when it has one, is
        /// present.
        /// </summary>
        private readonly List<byte> _fullbuffer = new List<byte>();
        private readonly AsyncCallback _sendcallback;
        private readonly AsyncCallback _recvcallback;
        private static readonly byte[] _crlf = new byte[] { 13, 10 };
        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Creates an instance of the ServerConnection class with the connection bound to the host and port supplied.
        /// </summary>
        /// <param name="parent">A reference to the parent session</param>
        /// <param name="type">The type of connection to create</param>
        public ServerConnection(Session parent, ServerConnectionType type)
        {
            _parent = parent;
            _type = type;
            _proc = new CommandProcessor(parent);
            _proc.Connection = this;
            _id = NextConnectionID;

            // Delegates are created once and reused for every async call.
            _sendcallback = EndWritePacket;
            _recvcallback = EndReceive;
        }
        #endregion
        #region Connection
        /// <summary>
        /// Asynchronously connects to the server.
        /// </summary>
        public bool Connect(string host, int port)
        {
            // Reconnecting first closes the current connection, which raises Disconnected.
            if (IsConnected)
                Disconnect();
            _host = host;
            _port = port;
            // Cleared so Disconnect works again for the new connection.
            _isdisconnecting = false;
            _receivebuffer = new byte[BUFFERLENGTH];
            _fullbuffer.Clear();
            // In HTTP mode no socket is opened and Connected is never raised from here.
            if (_parent.UseHTTP)
                return true;
            // Changed to make bi-directional proxied connections easier
            _parent.ProxiedSocketFactory(_host,_port,EndInitialConnection);
            return true;
        }

        private void EndInitialConnection(Socket socket, string errormsg)
        {
            // On failure the socket is not kept and ConnectionLost is raised with the message.
            if (!String.IsNullOrEmpty(errormsg))
            {
                // Connection error; details in errormsg
                Disconnect(errormsg);
                return;
            }
            _sock = socket;
            // Flags are set before the first receive because EndReceive stops dispatching once
            // IsConnected is false.
            _isprocessing = true;
            _isconnected = true;
            try
            {
                _sock.BeginReceive(_receivebuffer, 0, _receivebuffer.Length, SocketFlags.None, _recvcallback, null);
            }
            catch (SocketException err)
            {
                string error = "Cannot begin receiving data:" + Environment.NewLine + err.Message;
                Disconnect(error);
            }
            // Subscribers such as Switchboard send their login command from this event.
            if (Connected != null) Connected(this);
        }

        /// <summary>
        /// Disconnects from the server asynchronously.
        /// </summary>
        public void Disconnect()
        {
            Disconnect(""); // call other Disconnect method with no error associated
        }
        #endregion
        #region Sending Methods
        /// <summary>
        /// Asynchronously writes the given data to the ServerConnection's owned NetworkStream.
        /// </summary>
        /// <param name="data">The byte[] to write to the NetworkStream.</param>
        public bool SendPacket(byte[] data)
        {
            // Returns false only when not connected. In HTTP mode it returns true without writing
            // anything here.
            if (!IsConnected)
                return false;
            if (!_parent.UseHTTP)
            {
                SendData sendData;
                // SendData is a struct, so each continuation carries its own boxed copy with the
                // updated count.
                sendData.Buffer = data;
                sendData.BytesSent = 0;

                try
                {
                    _sock.BeginSend(sendData.Buffer, sendData.BytesSent, sendData.Buffer.Length, SocketFlags.None, _sendcallback, sendData);
                }
                catch (SocketException err)
                {
                    string error = "Cannot send data:" + Environment.NewLine + err.Message;
                    Disconnect(error);
                    return false;
                }
            }
            return true;
        }
        #endregion

        private void EndWritePacket(IAsyncResult res)
        {
            try
            {
                var data = (SendData)res.AsyncState;
                data.BytesSent += _sock.EndSend(res);
                // A partial send continues from BytesSent, e.g. 3000 bytes with 1460 sent resends
                // offset 1460, length 1540.
                if (data.BytesSent < data.Buffer.Length)
                    _sock.BeginSend(data.Buffer, data.BytesSent, (data.Buffer.Length - data.BytesSent), SocketFlags.None, _sendcallback, data);
            }
            catch (Exception err)
            {
                string error = "Cannot send data:" + Environment.NewLine + err.Message;
                Disconnect(error);
                return;
            }
        }

        /// <summary>
        /// Sets the length of the payload data that will be received from the server.
        /// </summary>
        /// <param name="length">The length in bytes of the expected payload</param>
        public void SetExpectedPayloadLength(int length)
        {
            // Throws while a payload buffer of nonzero length is already set.
            if (ReadingInPayload)
                throw new Exception("Payload length cannot be set while an existing payload is being read");
            _payload = new byte[length];
        }

        #region Receiving Methods
        private void EndReceive(IAsyncResult res)
        {
            int recv = 0, payloadbytes = 0, payloadrecv = 0, cut = -1;
            string text = String.Empty;
            string command = String.Empty;
            string[] curparams = null;
            byte[] binarypayload = null;
            try
            {
                recv = _sock.EndReceive(res);
                // Zero bytes means the peer closed the connection. Throwing routes it to
                // Disconnect with a message, so ConnectionLost is raised.
                if (recv == 0)
                    throw new Exception("Received 0 bytes on the socket");
            }
            catch (Exception err)
            {
                string error = "Cannot successfully end receipt of data:" + Environment.NewLine + err.Message;
                Disconnect(error);
                return;
            }
            if (recv == 0)
            {
                ResetReceiver();
                return;
            }

            // resizing the list dynamically every reception - bad
            if (_fullbuffer.Capacity < _fullbuffer.Count + recv)
                _fullbuffer.Capacity = _fullbuffer.Count + recv;
            for (int i = 0; i < recv; i++)
                _fullbuffer.Add(_receivebuffer[i]);
            // Dispatches every complete command in the buffer before reading again.
            while (_fullbuffer.Count > 0 && IsConnected && !IsDead)
            {
                // A snapshot is taken each pass because the processed prefix is removed at the end
                // of the loop.
                binarypayload = _fullbuffer.ToArray();
                cut = Marshal.IndexOf(binarypayload, _crlf, 0);
                // No CRLF yet: the partial line waits for the next read.
                if (cut == -1)
                    break;
                text = Encoding.UTF8.GetString(binarypayload, 0, cut);

                #region more gross xfr conditional
                // The command is the first three characters uppercased. Shorter lines are used
                // whole.
                command = text.Length < 3 ? text : text.Substring(0, 3).ToUpper();
                if (command == "XFR")
                {
                    command = text.Substring(0, 3).ToUpper();
                }
                #endregion

                // These commands end with their payload length, and the payload follows the CRLF.
                // For example, "MSG a b 120" needs cut + 2 + 120 buffered bytes.
                if (command == "MSG" || command == "NOT" || command == "PAG" || command == "IPG"
                                     || command == "UBX" || command == "GCF")
                {
                    curparams = text.Split(' ');
                    payloadbytes = int.Parse(curparams[curparams.Length - 1]);
                    payloadrecv = _fullbuffer.Count - (cut + 2);
                    // The line stays in the buffer and is parsed again once more bytes arrive.
                    if (payloadrecv < payloadbytes)  // command still waiting for binary payload
                        break;

                    binarypayload = new byte[payloadbytes];
                    _fullbuffer.CopyTo(cut + 2, binarypayload, 0, payloadbytes);
                    _proc.DispatchCommand(new MsnCommand(text, binarypayload));
                }
                else
                {
                    payloadbytes = 0;
                    _proc.DispatchCommand(new MsnCommand(text));
                }
                // A handler may disconnect the connection. In that case the buffer is left as is
                // and no new receive is started.
                if (IsConnected && !IsDead)
                    _fullbuffer.RemoveRange(0, cut + 2 + payloadbytes);
                else
                    return; // connection is dead at this point - no need to do anything else
                // while connection is alive, remove processed bytes from buffer
            }
            // Another read is started only after the buffer is drained as far as possible.
            ResetReceiver();
        }

        private void ResetReceiver()
        {
            // done reading this instance - get ready for another
            try
            {
                // The socket may have been closed by Disconnect on another thread in the meantime.
                _sock.BeginReceive(_receivebuffer, 0, _receivebuffer.Length, SocketFlags.None, _recvcallback, null);
            }
            catch (ObjectDisposedException)
            {
                // Disconnect() being called while this thread is finishing its routine
                // so don't do anything.  End more gracefully than a generic Exception
            }
            catch (SocketException err)
            {
                string error = "Cannot begin receiving data:" + Environment.NewLine + err.Message;
                Disconnect(error);
            }
        }
        #endregion
        #region Private Methods
        private void Disconnect(string error)
        {
            // Events fire once per connection. Connect clears the flag again.
            if (_isdisconnecting) return;
            _isdisconnecting = true;
            _isconnected = false;
            if (!_parent.UseHTTP)
                if (_sock != null) _sock.Close();
            Logging.WriteString(error);
            // An empty error means a requested disconnect (Disconnected). Any other text means a
            // failure (ConnectionLost).
            if (String.IsNullOrEmpty(error))
            {
                if (Disconnected != null)
                    Disconnected(this);
            }
            else if (ConnectionLost != null)
                ConnectionLost(this, error);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets if the ServerConnection is currently connected.
        /// </summary>
        public bool IsConnected
        {
            get { return _isconnected; }
        }

        /// <summary>
        /// Gets if the ServerConnection is currently processing commands and responses.
        /// </summary>
        public bool IsProcessing
        {
            get { return _isprocessing; }
        }
        /// <summary>
        /// Gets whether or not the ServerConnection has been killed mid-operation and is invalid
        /// </summary>
        public bool IsDead
        {
            get { return _isdead; }
            set { _isdead = value; }
        }

        /// <summary>
        /// Gets the unique ID of this ServerConnection
        /// </summary>
        public int ID
        {
            get { return _id; }
        }
        /// <summary>
        /// Gets the CommandProcessor instance associated with this connection
        /// </summary>
        public CommandProcessor CommandProc
        {
            get { return _proc; }
        }

        private bool ReadingInPayload
        {
            // True while a payload buffer of nonzero length exists.
            get { return _payload != null && _payload.Length > 0; }
        }

        /// <summary>
        /// Gets the unique ID that will be assigned to the next byte[] received by a ServerConnection
        /// </summary>
        public static int NextConnectionID
        {
            // Post-increment: returns the current value and then advances, so the first ID is 0.
            get { return _nextconnectionid++; }
        }
        #endregion
        #region Static Functions
        /// <summary>
        /// Static function used by Session to create a connected socket, callback function is invoked when connection is made (null string) or on error
        /// </summary>
        /// <param name="host">IP or DNS name of host to connect to</param>
        /// <param name="port">Port number to connect to</param>
        /// <param name="callback">Method that takes a socket and a string as its parameters</param>
        public static void CreateDirectConnectSocket(string host,int port,Delegate callback)
        {
            // The callback is checked up front because it is only invoked through DynamicInvoke
            // with a Socket and a string.
            ParameterInfo[] pi = callback.Method.GetParameters();
            if (pi.Length != 2 || pi[0].ParameterType != typeof(Socket) || pi[1].ParameterType != typeof(string))
                throw new ArgumentException("Callback delegate must take a Socket and a string as its parameters");
            SocketConnectionData data = new SocketConnectionData();
            data.Callback = callback;
            data.Port = port;
            data.Server = host;
            // IPv4 TCP only.
            data.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {

                // Continues in CreateDCSEndDnsLookup. Errors are reported through the callback,
                // not thrown.
                Dns.BeginGetHostEntry(data.Server, CreateDCSEndDnsLookup, data);
            }
            catch (SocketException err)
            {
                string error = "Cannot connect to DNS service:" + Environment.NewLine + err.Message;
                callback.DynamicInvoke(new object[] { data.Socket, error });
                return;
            }
        }

        /// <summary>
        /// Receives the results of the turning the host name into IP addresses, then initiates an asynchronous connect on the socket
        /// </summary>
        /// <param name="res">IAsyncResult passed in from async DNS lookup call</param>
        protected static void CreateDCSEndDnsLookup(IAsyncResult res)
        {
            SocketConnectionData data = null;
            IPHostEntry entry = null;
            try
            {
                data = res.AsyncState as SocketConnectionData;
                entry = Dns.EndGetHostEntry(res);
            }
            catch (Exception err)
            {
                string error = "Cannot resolve server:" + Environment.NewLine + err.Message;
                entry = new IPHostEntry();
                try
                {
                    // If the async lookup fails, a synchronous lookup is tried before giving up.
                    entry.AddressList = Dns.GetHostAddresses(data.Server); // try for a quicker resolution
                }
                catch (Exception)
                {
                    entry.AddressList = new IPAddress[0];
                }
                // With no address, the socket is closed and the callback receives the error.
                if (entry.AddressList.Length == 0)
                {
                    data.Socket.Close();
                    data.Callback.DynamicInvoke(new object[] { data.Socket, error });
                    return;
                }
            }
            // Only the first resolved address is tried.
            IPAddress addr = entry.AddressList[0];
            IPEndPoint remotePoint = new IPEndPoint(addr,data.Port);
            try
            {
                data.Socket.BeginConnect(remotePoint, CreateDCSEndInitialConnection, data);
            }
            catch (SocketException err)
            {
            	string error = "Cannot connect to server:" + Environment.NewLine + err.Message;
                data.Callback.DynamicInvoke(new object[] { data.Socket, error });
                return;
            }
        }

        /// <summary>
        /// Receives the results of async connect attempt and, if connected, calls the callback with no error, otherwise calls callback with an error result string
        /// </summary>
        /// <param name="res">IAsyncResult passed in by the async connect call</param>
        protected static void CreateDCSEndInitialConnection(IAsyncResult res)
        {
            SocketConnectionData data = null;
            try
            {
                data = res.AsyncState as SocketConnectionData;
                // EndConnect throws on failure. An empty error string tells the callback the
                // connection succeeded.
                data.Socket.EndConnect(res);
                // connected successfully!!!
                data.Callback.DynamicInvoke(new object[] { data.Socket, "" });
            }
            catch (Exception err)
            {
                string error = "Can't connect to server: " + Environment.NewLine + err.Message;
                // On failure the socket is still passed to the callback and is not closed here.
                data.Callback.DynamicInvoke(new object[] { data.Socket, error });
                return;
            }
        }

        private class SocketConnectionData
        {
            public string Server;
            public int Port;
            public Socket Socket;
            public Delegate Callback;
        }
        #endregion
        private struct SendData
        {
            public byte[] Buffer;
            public int BytesSent;
        }
    }
}
