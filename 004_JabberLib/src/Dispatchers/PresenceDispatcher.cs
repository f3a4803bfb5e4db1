/*
 * Claims every presence element and forwards status changes and subscription requests to the
 * session's presence manager. RosterDispatcher adds it once the roster has arrived.
 */
using System;
using renvevio.JabberLib.Connection;
using renvevio.JabberLib.ProtocolElements;

namespace renvevio.JabberLib.Dispatchers
{
    class PresenceDispatcher : IDispatcher
    {
        private readonly XmppConnection parentConnection;
        private readonly Session parentSession;

        public PresenceDispatcher(XmppConnection parentConnection)
        {
            this.parentConnection = parentConnection;
            this.parentSession = parentConnection.Parent;
        }

        #region IDispatcher Members

        public void Initialize()
        {
        }

        public bool DispatchElement(Element element)
        {
            if (element.Name == "presence")
            {
                PresenceElement presenceElement = new PresenceElement(element);
                ProcessPresenceElement(presenceElement);
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Available presence (no type) and unavailable go to OnContactStatusChange, and subscribe
        /// goes to OnSubscriptionRequested with the sender's Jid. Other types are ignored, though
        /// DispatchElement has already claimed them.
        /// </summary>
        private void ProcessPresenceElement(PresenceElement presenceElement)
        {
            switch (presenceElement.Type)
            {
                case PresenceElementType.None:
                case PresenceElementType.Unavailable:
                    parentSession.Presence.OnContactStatusChange(presenceElement);
                    return;
                case PresenceElementType.Subscribe:
                    parentSession.Presence.OnSubscriptionRequested(new Jid(presenceElement.From));
                    return;
            }
        }

    }
}
