/*
 * Sends one-to-one chat messages and reports received ones through the MessageReceived event.
 * Outgoing messages go to the server connection as message elements. Incoming ones arrive through
 * MessageDispatcher, which calls OnMessageReceived.
 */
using System;
using System.Collections.Generic;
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
            // Local time at which the event data was built, which is when the message was
            // processed.
            this.timestamp = DateTime.Now;
        }

        public Jid From { get { return this.from; } }
        public string Message { get { return this.message; } }

        private readonly Jid from;
        private readonly string message;
        private readonly DateTime timestamp;
    }

    /// <summary>
    /// Sends chat messages and reports the ones received.
    /// </summary>
    public class MessageManager
    {
        public event MessageReceivedEventHandler MessageReceived;

        public MessageManager(Session session)
        {
            this.session = session;
        }

        //=======================================================================
        /// <summary>
        /// Sends a chat message to a Jid.
        /// </summary>
        public void SendMessage(Jid to, string message)
        {
            Dictionary<string, string> attrs = new Dictionary<string, string>(2);
            // ToString includes the resource when the Jid has one, which addresses one client of
            // the contact; otherwise the bare Jid is used.
            attrs["to"] = to.ToString();
            attrs["type"] = "chat";
            Element element = Element.CreateElement("message", attrs);
            element.Children.Add(Element.CreateElement("body", null, message));
            // SendXmppElement drops the element silently when the connection is not open.
            this.session.ServerConnection.SendXmppElement(element);
        }

        //=======================================================================
        internal void OnMessageReceived(Jid from, string message)
        {
            // Raised from within the connection's read handler, so subscribers run before the next
            // element is read.
            if (this.MessageReceived != null)
            {
                this.MessageReceived(this, new MessageReceivedEventArgs(from, message));
            }
        }

        private readonly Session session;
    }
}
