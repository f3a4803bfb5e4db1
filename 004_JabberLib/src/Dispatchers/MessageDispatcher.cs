/*
 * Turns incoming message elements into MessageReceived notifications on the session's message
 * manager; other elements are left for later dispatchers.
 */
using renvevio.JabberLib.ProtocolElements;

namespace renvevio.JabberLib.Dispatchers
{
	class MessageDispatcher : IDispatcher
	{
		public MessageDispatcher(Session session)
		{
            this.session = session;
		}

		#region IDispatcher Members
		public void Initialize()
		{
		}

		public bool DispatchElement(Element element)
		{
			if (element.Name != "message") return false;

			MessageElement message = new MessageElement(element);
			return ProcessMessage(message);
		}
		#endregion

        /// <summary>
        /// The last body child wins. A message with no body is still consumed, so it reaches no
        /// other dispatcher and raises no event.
        /// </summary>
        private bool ProcessMessage(MessageElement element)
        {
            Element body = null;
            foreach (Element child in element.Children)
            {
                if (child.Name == "body")
                    body = child;
            }
            if (body != null)
            {
                session.Messages.OnMessageReceived(element.From, body.Value);
            }
            return true;
        }

        private readonly Session session;
	}
}
