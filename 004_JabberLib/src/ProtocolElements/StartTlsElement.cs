/*
 * Builds the starttls element that asks the server to begin TLS. With no text or children it is
 * written as <starttls xmlns='urn:ietf:params:xml:ns:xmpp-tls'/>.
 */
using System.Collections.Generic;

namespace renvevio.JabberLib.ProtocolElements
{
    public class StartTlsElement
    {
        private const string XMLNS = "urn:ietf:params:xml:ns:xmpp-tls";

        //===========================================================================
        public static Element Create()
        {
            Dictionary<string, string> attrs = new Dictionary<string, string>(1);
            attrs["xmlns"] = StartTlsElement.XMLNS;
            return Element.CreateElement("starttls", attrs);
        }
    }
}
