/*
 * Completes login after resource binding. If the server requires a session, it sends the session
 * iq and waits for the answer; otherwise it moves on at once. Either way it then removes itself
 * and installs the message and roster dispatchers, or, on a session error, reports
 * SessionEstablishmentFailure and disconnects.
 */
using System;
using renvevio.JabberLib.Connection;
using renvevio.JabberLib.Delegates;
using renvevio.JabberLib.ProtocolElements;
using renvevio.JabberLib.ProtocolElements.IqElements;
using renvevio.JabberLib.Utility;

namespace renvevio.JabberLib.Dispatchers
{
    class SessionDispatcher : IDispatcher
    {
        XmppConnection parentConnection;
        bool initialized;

        #region Constructor
        public SessionDispatcher(XmppConnection parentConnection)
        {
            this.parentConnection = parentConnection;
        }
        #endregion

        #region IDispatcher Members
        public void Initialize()
        {
            // The flag keeps the setup from running twice.
            if (!initialized)
            {
                if (this.parentConnection.StreamFeatures.IsSessionRequired)
                {
                    IqSessionElement element = IqSessionElement.Create();
                    this.parentConnection.SendXmppElement(element);
                }
                else
                {
                    Logging.LogString("Server does not require sessions");
                    // Initialize runs inside AddDispatcher under the dispatchers lock, and the
                    // reentrant lock lets it swap itself out here.
                    this.parentConnection.RemoveDispatcher(this);
                    this.parentConnection.AddDispatcher(new MessageDispatcher(this.parentConnection.Parent));
                    this.parentConnection.AddDispatcher(new RosterDispatcher(this.parentConnection.Parent));
                }
                initialized = true;
            }
        }

        public bool DispatchElement(Element element)
        {
            bool retval = false;
            switch (element.Name)
            {
                case "iq":
                    retval = DispatchIqElement(new IqElement(element));
                    break;
            }
            return retval;
        }
        #endregion

        private bool DispatchIqElement(IqElement element)
        {
            // Only replies to an iq this client sent carry an OriginatingElement; other iqs are
            // left for later dispatchers.
            Element originalIq = element.OriginatingElement;
            // go ahead and make sure this is an iq we sent
            if (originalIq != null)
            {
                return ProcessIqResponse(element);
            }
            return false;
        }

        private bool ProcessIqResponse(IqElement element)
        {
            bool retval = false;
            // The first child of the request names what is being answered. Only session is
            // handled, so other replies return false.
            string responseTo = element.OriginatingElement.Children[0].Name;
            switch (responseTo)
            {
                case "session":
                    if (element.Type == IqType.Result)
                    {
                        // Returning true right after changing the list keeps the dispatch loop
                        // from advancing over it.
                        parentConnection.RemoveDispatcher(this);
                        parentConnection.AddDispatcher(new MessageDispatcher(parentConnection.Parent));
                        parentConnection.AddDispatcher(new RosterDispatcher(parentConnection.Parent));
                        retval = true;
                    }
                    else
                    {
                        Element errorElement = GetError(element);
                        string type = errorElement.Attributes["type"];
                        // The first child of error names the condition, which is logged with the
                        // error type.
                        string code = errorElement.Children[0].Name;
                        Logging.LogString("Session error: {0} ({1})", type, code);
                        this.parentConnection.OnConnectionFailed(ConnectionFailureReason.SessionEstablishmentFailure);
                        this.parentConnection.Disconnect();
                        retval = false;
                    }
                    break;
            }
            return retval;
        }

        static Element GetError(IqElement element)
        {
            foreach (Element el in element.Children)
            {
                if (el.Name == "error") return el;
            }
            return null;
        }
    }
}
