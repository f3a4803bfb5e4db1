/*
 * Builds a roster get: an iq of type get holding an empty query in the jabber:iq:roster namespace,
 * sent from the given Jid.
 */
using System.Collections.Generic;

namespace renvevio.JabberLib.ProtocolElements.IqElements
{
    internal class IqRosterElement : IqElement
    {
        private const string XMLNS = "jabber:iq:roster";

        //===========================================================================
        private IqRosterElement(Element element)
            : base(element)
        {
        }

        //===========================================================================
        /// <summary>
        /// Creates a roster get from the given Jid.
        /// </summary>
        public static IqRosterElement Create(Jid jid)
        {
            Dictionary<string, string> attrs = new Dictionary<string, string>(1);
            attrs["xmlns"] = XMLNS;
            Element iq = IqElement.Create("get", Element.CreateElement("query", attrs));
            // This is set after Create has stored the iq, yet it still reaches the stored element,
            // because that is the same object.
            iq.Attributes["from"] = jid.ToString();
            return new IqRosterElement(iq);
        }
    }
}
