/*
 * Holds one XMPP element as a name, an attribute map, a child list and text. It is built either
 * from an XmlReader on the incoming stream or by CreateElement for outgoing elements, and ToString
 * writes it back as XML. The stream:stream element is special in both directions: only its start
 * tag is read or written, because it stays open for the whole session. Subclasses wrap an existing
 * element through the protected constructor, which shares its attribute map and child list instead
 * of copying them.
 */
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;

namespace renvevio.JabberLib.ProtocolElements
{
    /// <summary>
    /// Represents an XMPP element read from or sent to the server.
    /// </summary>
    public class Element
    {
        private readonly string name = "";
        private readonly Dictionary<string, string> attributes;
        private readonly List<Element> children;
        private string value = "";

        //===========================================================================
        /// <summary>
        /// Reads the element the reader is on (skipping whitespace and end tags) up to
        /// its end tag, and no further; of stream:stream only the start tag.
        /// </summary>
        public Element(XmlReader reader)
        {
            this.attributes = new Dictionary<string, string>();
            this.children = new List<Element>();
            // Moves past whitespace, end tags and other non-element nodes. At end of input the
            // element stays nameless and empty.
            while (reader.NodeType != XmlNodeType.Element)
            {
                if (!reader.Read()) return;
            }

            this.name = reader.Name;
            bool empty = reader.IsEmptyElement;
            while (reader.MoveToNextAttribute())
            {
                this.attributes[reader.Name] = reader.Value;
            }
            // Returns the reader from the last attribute to the element node before reading on.
            reader.MoveToElement();

            if (this.name == "stream:stream")
            {
                // the features follow at once; move on to them
                reader.Read();
                return;
            }
            // A self-closing element leaves the reader on its own start tag, and the caller's next
            // Read moves past it.
            if (empty) return;

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // The child reads up to and including its own end tag, so the first end
                        // tag this loop meets is this element's.
                        this.children.Add(new Element(reader));
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.SignificantWhitespace:
                        // Text pieces are appended in order, so text split by a child, as in
                        // <a>x<b/>y</a>, gives the value "xy".
                        this.value += reader.Value;
                        break;
                    case XmlNodeType.EndElement:
                        return;
                }
            }
        }

        //===========================================================================
        protected Element(Element element)
        {
            this.name = element.name;
            // These are shared, not copied: a change made through the wrapper shows in the wrapped
            // element, and the other way round.
            this.attributes = element.attributes;
            this.children = element.children;
            this.value = element.value;
        }

        //===========================================================================
        private Element(string name, Dictionary<string, string> attrs, string value)
        {
            this.name = name;
            this.attributes = attrs ?? new Dictionary<string, string>();
            this.children = new List<Element>();
            this.value = value ?? "";
        }

        //===========================================================================
        public static Element CreateElement(string name, Dictionary<string, string> attrs)
        {
            return new Element(name, attrs, "");
        }

        //===========================================================================
        public static Element CreateElement(string name, Dictionary<string, string> attrs, string value)
        {
            return new Element(name, attrs, value);
        }

        //===========================================================================
        /// <summary>
        /// The prefixed name of the element, e.g. "stream:features".
        /// </summary>
        public string Name
        {
            get { return this.name; }
        }

        //===========================================================================
        /// <summary>
        /// The attributes of the element, xmlns included.
        /// </summary>
        public Dictionary<string, string> Attributes
        {
            get { return this.attributes; }
        }

        //===========================================================================
        public List<Element> Children
        {
            get { return this.children; }
        }

        //===========================================================================
        /// <summary>
        /// The text content of the element.
        /// </summary>
        public string Value
        {
            get { return this.value; }
        }

        //===========================================================================
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('<').Append(this.name);
            foreach (KeyValuePair<string, string> attr in this.attributes)
            {
                // Values go in single quotes and are escaped by SecurityElement.Escape, which also
                // escapes the apostrophe.
                sb.AppendFormat(" {0}='{1}'", attr.Key, SecurityElement.Escape(attr.Value));
            }
            if (this.name == "stream:stream")
            {
                return sb.Append('>').ToString();
            }
            // An element with no children and no text gets a self-closing tag, e.g. <session
            // xmlns='...'/>.
            if (this.children.Count == 0 && this.value.Length == 0)
            {
                return sb.Append("/>").ToString();
            }
            // The text is written ahead of all children, whatever its place among them when it was
            // read.
            sb.Append('>').Append(SecurityElement.Escape(this.value));
            foreach (Element child in this.children)
            {
                sb.Append(child);
            }
            return sb.Append("</").Append(this.name).Append('>').ToString();
        }
    }
}
