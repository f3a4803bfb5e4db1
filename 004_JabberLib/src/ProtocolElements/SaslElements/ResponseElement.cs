/*
 * Builds a SASL response element in the SASL namespace, carrying the given text as UTF-8 bytes
 * encoded in Base64.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace renvevio.JabberLib.ProtocolElements.SaslElements
{
    internal class ResponseElement
    {
        private static string XMLNS = "urn:ietf:params:xml:ns:xmpp-sasl";

        //===========================================================================
        public static Element Create(string plaintextData)
        {
            Dictionary<string, string> attrs = new Dictionary<string, string>(2);
            attrs["xmlns"] = XMLNS;
            // For example, "abc" gives the bytes 61 62 63 and the element text "YWJj".
            string data = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(plaintextData)
                );
            return Element.CreateElement("response", attrs, data);
        }
    }
}
