/*
 * Builds the opening stream header for a server, and reads the from and id attributes of the
 * header the server returns.
 */
using System.Collections.Generic;

namespace renvevio.JabberLib.ProtocolElements
{
    public class StreamElement
    {
        private const string XMLNS = "jabber:client";
        private readonly string from;
        private readonly string id;

        //===========================================================================
        public static Element Create(string to)
        {
            Dictionary<string, string> attrs = new Dictionary<string, string>(5);
            attrs["to"] = to;
            attrs["xmlns"] = StreamElement.XMLNS;
            attrs["xmlns:stream"] = "http://etherx.jabber.org/streams";
            attrs["version"] = "1.0";
            return Element.CreateElement("stream:stream", attrs);
        }

        //===========================================================================
        public StreamElement(Element element)
        {
            this.from = element.Attributes["from"];
            this.id = element.Attributes["id"];
        }

        //===========================================================================
        public string From
        {
            get { return this.from; }
        }

        //===========================================================================
        public string SessionID
        {
            get { return this.id; }
        }
    }
}
