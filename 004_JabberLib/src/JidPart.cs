namespace renvevio.JabberLib
{
    /// <summary>
    /// Represents which segment of a JID a user wants
    /// </summary>
    public enum JidPart
    {
        /// <summary>
        /// Node segment of the JID
        /// </summary>
        Node,
        /// <summary>
        /// Domain segment of the JID
        /// </summary>
        Domain,
        /// <summary>
        /// Resource segment of the JID
        /// </summary>
        Resource
    }

}
