/*
 * Builds the iq of type set that establishes a session. It holds an empty session element in the
 * xmpp-session namespace and is registered by id through IqElement.Create.
 */
using System.Collections.Generic;

namespace renvevio.JabberLib.ProtocolElements.IqElements
{
    internal class IqSessionElement : IqElement
    {
        private const string XMLNS = "urn:ietf:params:xml:ns:xmpp-session";

        //===========================================================================
        private IqSessionElement(Element element)
            : base(element)
        {
        }

        //===========================================================================
        public static IqSessionElement Create()
        {
            Dictionary<string, string> attrs = new Dictionary<string, string>(1);
            attrs["xmlns"] = XMLNS;
            // Having no text, the child is written as <session xmlns='...'/>.
            return new IqSessionElement(IqElement.Create("set", Element.CreateElement("session", attrs)));
        }
    }
}
