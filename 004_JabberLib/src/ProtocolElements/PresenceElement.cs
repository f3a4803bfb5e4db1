namespace renvevio.JabberLib.ProtocolElements
{
    /// <summary>
    /// Represents a presence element.
    /// </summary>
    public class PresenceElement : Element
    {
        /// <summary>
        /// Decided once in the constructor from the "type" attribute.
        /// </summary>
        private readonly PresenceElementType type;

        //===========================================================================
        public PresenceElement(Element element)
            : base(element)
        {
            string t;
            // A missing attribute leaves t null and gives None. Any value not listed, such as
            // "probe" or "error", also gives None.
            Attributes.TryGetValue("type", out t);
            switch (t)
            {
                case "unavailable":
                    this.type = PresenceElementType.Unavailable;
                    break;
                case "subscribe":
                    this.type = PresenceElementType.Subscribe;
                    break;
                case "subscribed":
                    this.type = PresenceElementType.Subscribed;
                    break;
                case "unsubscribe":
                    this.type = PresenceElementType.Unsubscribe;
                    break;
                case "unsubscribed":
                    this.type = PresenceElementType.Unsubscribed;
                    break;
                default:
                    this.type = PresenceElementType.None;
                    break;
            }
        }

        //===========================================================================
        public PresenceElementType Type
        {
            get { return this.type; }
        }

        //===========================================================================
        public string From
        {
            // Read through the indexer directly, unlike "type", and returned as the raw string
            // rather than a Jid.
            get { return Attributes["from"]; }
        }

        //===========================================================================
        /// <summary>
        /// The show child ("away", "dnd", "xa", "chat"), or null when there is none.
        /// </summary>
        public string Show
        {
            get { return ChildValue("show"); }
        }

        //===========================================================================
        public string Status
        {
            // Null when there is no status child.
            get { return ChildValue("status"); }
        }

        //===========================================================================
        private string ChildValue(string childName)
        {
            // The first child with the name wins, and later children with the same name are
            // ignored.
            foreach (Element child in Children)
            {
                if (child.Name == childName) return child.Value;
            }
            return null;
        }
    }
}
