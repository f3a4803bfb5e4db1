namespace renvevio.JabberLib.ProtocolElements
{
    /// <summary>
    /// Represents presence elements.
    /// </summary>
    public enum Presence
    {
        /// <summary>
        /// Available is zero, so it is the default presence value.
        /// </summary>
        Available,
        Away,
        DoNotDisturb,
        ExtendedAway,
        None,
        Unavailable
    }
}
