/*
 * Builds the iq of type set that asks the server to bind a resource. It is registered by id
 * through IqElement.Create.
 */
using System.Collections.Generic;

namespace renvevio.JabberLib.ProtocolElements.IqElements
{
    internal class IqBindElement : IqElement
    {
        private const string XMLNS = "urn:ietf:params:xml:ns:xmpp-bind";

        //===========================================================================
        private IqBindElement(Element element)
            : base(element)
        {
        }

        //===========================================================================
        public static IqBindElement Create(string resource)
        {
            Dictionary<string, string> attrs = new Dictionary<string, string>(1);
            attrs["xmlns"] = XMLNS;
            Element bind = Element.CreateElement("bind", attrs);
            // A null or empty resource leaves out the resource child, so the server chooses the
            // resource.
            if (!string.IsNullOrEmpty(resource))
            {
                bind.Children.Add(Element.CreateElement("resource", null, resource));
            }
            return new IqBindElement(IqElement.Create("set", bind));
        }
    }
}
