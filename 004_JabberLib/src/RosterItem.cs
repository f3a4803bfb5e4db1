/*
 * One roster entry, identified by its JID, with a name, a subscription and the groups it appears
 * in. Equality, ordering and hashing all go by the JID. Name, Subscription and the group list can
 * only be changed from inside the library.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using renvevio.JabberLib.Enumerations;

namespace renvevio.JabberLib
{
    /// <summary>
    /// Represents an individual user entry in a <see cref="renvevio.JabberLib.Managers.RosterManager">Session Roster</see>.
    /// </summary>
    public class RosterItem
        : IComparable
    {
        /// <summary>
        /// Group membership is only added here; AddGroup ignores a group whose name is already
        /// present.
        /// </summary>
        private readonly List<RosterGroup> groups = new List<RosterGroup>();
        private readonly Jid jid;
        /// <summary>
        /// Null until set from inside the library; the plugin copies it into the contact alias.
        /// </summary>
        private string name;
        private Subscription subscription;

        //=======================================================================
        public RosterItem(Jid jid)
        {
            this.jid = jid;
        }

        //=======================================================================
        /// <summary>
        /// The <see cref="Jid"/> of this RosterItem.
        /// </summary>
        public Jid JID
        {
            get { return this.jid; }
        }

        //=======================================================================
        /// <summary>
        /// The name of this RosterItem.
        /// </summary>
        public string Name
        {
            get { return this.name; }
            internal set { this.name = value; }
        }

        //=======================================================================
        /// <summary>
        /// The subscription between the user-client and this RosterItem.
        /// </summary>
        public Subscription Subscription
        {
            get { return this.subscription; }
            internal set { this.subscription = value; }
        }

        //=======================================================================
        /// <summary>
        /// Collection of groups that this RosterItem appears in.
        /// </summary>
        public ReadOnlyCollection<RosterGroup> Groups
        {
            // Returns a new read-only view over the live list on each read.
            get { return new ReadOnlyCollection<RosterGroup>(this.groups); }
        }

        //=======================================================================
        /// <summary>
        /// Adds a group to this RosterItem.
        /// </summary>
        internal void AddGroup(RosterGroup group)
        {
            // Contains uses RosterGroup.Equals, so two distinct group objects with the same name
            // count once.
            if (!this.groups.Contains(group))
            {
                this.groups.Add(group);
            }
        }

        #region IComparable Members

        //=======================================================================
        public int CompareTo(object obj)
        {
            RosterItem item = obj as RosterItem;
            if (item != null)
            {
                // Two items compare as their JIDs compare.
                return this.JID.CompareTo(item.JID);
            }
            // Any object that is not a RosterItem, null included, compares as -1.
            return -1;
        }

        #endregion

        //=======================================================================
        public override bool Equals(object obj)
        {
            // Equality follows CompareTo, so items with equal JIDs are equal.
            return CompareTo(obj) == 0;
        }

        //=======================================================================
        public override int GetHashCode()
        {
            // Hashes the JID, the same value Equals depends on.
            return this.JID.GetHashCode();
        }
    }
}
