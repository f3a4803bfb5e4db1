using System;
using renvevio.JabberLib.Dispatchers;
using renvevio.JabberLib.ProtocolElements;
using renvevio.JabberLib.Utility;

namespace renvevio.JabberLib.Managers
{
    /// <summary>
    /// Provides data for a received message.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(Jid from, string message)
        {
            this.from = from;
            this.message = message;
            this.timestamp = DateTime.Now;
        }

        public Jid From { get { return this.from; } }
        public string Message { get { return this.message; } }

        private readonly Jid from;
        private readonly string message;
        private readonly DateTime timestamp;
    }
}
