/*
 * Builds the SASL auth element, which names the mechanism and carries the initial response as its
 * text.
 */
using System.Collections.Generic;

namespace renvevio.JabberLib.ProtocolElements.SaslElements
{
    internal class AuthElement
    {
        private static string XMLNS = "urn:ietf:params:xml:ns:xmpp-sasl";

        //===========================================================================
        public static Element Create(string mechanism)
        {
            // Empty data gives a self-closing auth element, for mechanisms that send no initial
            // response.
            return Create(mechanism, "");
        }

        //===========================================================================
        /// <summary>
        /// Creates an auth element; data is already base64.
        /// </summary>
        public static Element Create(string mechanism, string data)
        {
            Dictionary<string, string> attrs = new Dictionary<string, string>(2);
            attrs["xmlns"] = XMLNS;
            attrs["mechanism"] = mechanism;
            // ToString escapes the text, which leaves base64 characters unchanged.
            return Element.CreateElement("auth", attrs, data);
        }
    }
}
