/*
 * Marks a SASL success; the element's contents are not read.
 */
namespace renvevio.JabberLib.ProtocolElements.SaslElements
{
    internal class SuccessElement
    {
        //===========================================================================
        public SuccessElement(Element element)
        {
        }
    }
}
