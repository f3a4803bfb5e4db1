namespace renvevio.JabberLib.Enumerations
{
    /// <summary>
    /// Represents subscription types between two <see cref="Jid">Jids</see>.
    /// </summary>
    public enum Subscription
    {
        /// <summary>
        /// No subscription.
        /// </summary>
        None,
        /// <summary>
        /// Subscription to the other entity.
        /// </summary>
        To,
        /// <summary>
        /// Subscription from the other entity.
        /// </summary>
        From,
        /// <summary>
        /// Mutual subscription.
        /// </summary>
        Both
    }
}
