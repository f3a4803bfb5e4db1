/*
 * Kinds of IQ stanza, with Unknown for any other value.
 */
namespace renvevio.JabberLib.ProtocolElements.IqElements
{
    internal enum IqType
    {
        Get,
        Set,
        Error,
        Result,
        Unknown
    }
}
