using System;
namespace renvevio.JabberLib
{
	/// <summary>
	/// A JID - Jabber ID.  This simple class represents an account on a Jabber
	/// server and has no functionality other than representing the requisite
	/// pieces of data.
	/// </summary>
	public class Jid : IComparable
	{
		private readonly string node;
		private readonly string domain;
		private string resource;

        /// <summary>
        /// Parses the whole string first; a part the string lacks is returned as null.
        /// </summary>
        public static string GetJidSection(string jid, JidPart part)
        {
            Jid someJid = new Jid(jid);
            switch (part)
            {
                case JidPart.Node:
                    return someJid.Node;
                case JidPart.Domain:
                    return someJid.Domain;
                case JidPart.Resource:
                    return someJid.Resource;
                default:
                    return "";
            }
        }

        public Jid(string node, string domain)
            : this(node, domain, "")
        {
        }

        public Jid(string node, string domain, string resource)
		{
			this.node = node;
			this.domain = domain;
			this.resource = resource;
		}

		public Jid(string jid)
		{
			string[] parts;

			parts = jid.Split('@');
			string jiddom = "";

            if (parts.Length > 1)
            {
                this.node = parts[0];
                jiddom = parts[1];
            }
            else
            {
                jiddom = parts[0];
            }

			// Only the text between the first and second '/' becomes the resource: "d/r1/r2" gives
			// "r1".
			parts = jiddom.Split('/');
			domain = parts[0];
            if (parts.Length > 1)
            {
                this.resource = parts[1];
            }
        }

        /// <summary>
        /// Gets the node portion of the Jid.
        /// </summary>
        /// <example>Jabber ID user@example.org/resource would return "user".</example>
        public string Node { get { return this.node; } }

        /// <summary>
        /// Gets the domain portion of the Jid.
        /// </summary>
        /// <example>Jabber ID user@example.org/resource would return "example.org".</example>
        public string Domain { get { return this.domain; } }

        /// <summary>
        /// Gets the resource portion of the Jid.
        /// </summary>
        /// <example>Jabber ID user@example.org/resource would return "resource".</example>
        public string Resource { get { return this.resource; } internal set { this.resource = value; } }

		/// <summary>
        /// Returns a string representation of this Jid, including resource.
		/// </summary>
		/// <returns>A string representation of this Jid.</returns>
		public override string ToString()
		{
			return ToString(true);
		}

        /// <summary>
        /// Returns a string representation of this Jid, optionally including resource.
        /// </summary>
        /// <param name="includeResource">Whether or not to include the resource in the string.</param>
        /// <returns>A string representation of this Jid.</returns>
        public string ToString(bool includeResource)
        {
            // a Jid without a node (e.g. a server) is its domain alone
            string bare = String.IsNullOrEmpty(node) ? domain : String.Format("{0}@{1}", node, domain);
            if (!includeResource || String.IsNullOrEmpty(resource))
            {
                return bare;
            }
            return String.Format("{0}/{1}", bare, resource);
        }

		#region IComparable Members

		/// <summary>
		/// Compares the full strings, resource included, with culture-sensitive string comparison.
		/// Any non-Jid gives -1, so "u@x/a" and "u@x/b" are not equal.
		/// </summary>
		public int CompareTo(object obj)
		{
			Jid other = obj as Jid;
			if (other != null)
			{
				return ToString().CompareTo(other.ToString());
			}
			return -1;
		}

		public override bool Equals(object obj)
		{
			return CompareTo(obj) == 0;
		}

		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}
		#endregion
	}
}
