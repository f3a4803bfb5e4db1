/*
 * Wraps an element as an iq and ties answers to requests by id. Create builds each outgoing iq
 * with a new id and stores it in a static map shared by every instance. OriginatingElement looks
 * up the incoming iq's id in that map. The map is locked on each access, so a send and a lookup
 * never touch it at once.
 */
using System.Collections.Generic;
using System.Threading;

namespace renvevio.JabberLib.ProtocolElements.IqElements
{
    /// <summary>
    /// Represents an iq element; answers are matched by id to the iq sent.
    /// </summary>
    public class IqElement : Element
    {
        private static readonly Dictionary<string, Element> sent = new Dictionary<string, Element>();
        private static int lastId;

        private readonly IqType type;

        //===========================================================================
        public IqElement(Element element)
            : base(element)
        {
            string t;
            // A missing type leaves t null, and the switch sends it to Unknown like any
            // unrecognized value.
            Attributes.TryGetValue("type", out t);
            switch (t)
            {
                case "get":
                    this.type = IqType.Get;
                    break;
                case "set":
                    this.type = IqType.Set;
                    break;
                case "result":
                    this.type = IqType.Result;
                    break;
                case "error":
                    this.type = IqType.Error;
                    break;
                default:
                    this.type = IqType.Unknown;
                    break;
            }
        }

        //===========================================================================
        internal IqType Type
        {
            get { return this.type; }
        }

        //===========================================================================
        /// <summary>
        /// The iq we sent that this one answers, or null.
        /// </summary>
        public Element OriginatingElement
        {
            get
            {
                string id;
                Element original = null;
                // An iq without an id, or with an id that Create did not make, gives null.
                if (Attributes.TryGetValue("id", out id))
                {
                    lock (sent)
                    {
                        sent.TryGetValue(id, out original);
                    }
                }
                return original;
            }
        }

        //===========================================================================
        /// <summary>
        /// Creates an iq of the given type around a child and remembers it by its id.
        /// </summary>
        internal static Element Create(string type, Element child)
        {
            Dictionary<string, string> attrs = new Dictionary<string, string>(2);
            attrs["type"] = type;
            // Interlocked gives every call its own number across threads, so ids run jl1, jl2, and
            // so on.
            attrs["id"] = "jl" + Interlocked.Increment(ref lastId);
            Element iq = CreateElement("iq", attrs);
            iq.Children.Add(child);
            lock (sent)
            {
                // The stored element is the plain iq. Subclasses that wrap it share its attributes
                // and children, so later changes, such as IqRosterElement's from, show here too.
                sent[attrs["id"]] = iq;
            }
            return iq;
        }
    }
}
