namespace renvevio.JabberLib.ProtocolElements
{
    /// <summary>
    /// Represents the different types of Presence subscription Elements.
    /// </summary>
    public enum PresenceElementType
    {
        /// <summary>
        /// Unknown presence subscription type.
        /// </summary>
        None,
        /// <summary>
        /// Unavailable presence type.
        /// </summary>
        Unavailable,
        /// <summary>
        /// Subscribe presence type.
        /// </summary>
        Subscribe,
        /// <summary>
        /// Subscribed presence type.
        /// </summary>
        Subscribed,
        /// <summary>
        /// Unsubscribe presence type.
        /// </summary>
        Unsubscribe,
        /// <summary>
        /// Unsubscribed presence type.
        /// </summary>
        Unsubscribed
    }
}
