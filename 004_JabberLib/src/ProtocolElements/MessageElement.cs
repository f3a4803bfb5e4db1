namespace renvevio.JabberLib.ProtocolElements
{
    /// <summary>
    /// Represents the different type of message Elements.
    /// </summary>
    public enum MessageElementType
    {
        /// <summary>
        /// Unknown message type.
        /// </summary>
        None,
        /// <summary>
        /// Chat message.
        /// </summary>
        Chat,
        /// <summary>
        /// Error message.
        /// </summary>
        Error,
        /// <summary>
        /// Group chat message.
        /// </summary>
        GroupChat,
        /// <summary>
        /// Head-line message.
        /// </summary>
        Headline,
        /// <summary>
        /// Normal message.
        /// </summary>
        Normal
    }

    /// <summary>
    /// Represents a message element.
    /// </summary>
    public class MessageElement : Element
    {
        //===========================================================================
        public MessageElement(Element element)
            : base(element)
        {
        }

        //===========================================================================
        public Jid From
        {
            // Unlike the type lookups elsewhere, this reads "from" through the indexer with no
            // TryGetValue. A new Jid is built on every read.
            get { return new Jid(Attributes["from"]); }
        }
    }
}
