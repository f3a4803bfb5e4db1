/*
 * A named roster group holding a list of RosterItems without duplicates. Equality, ordering and
 * hashing all go by the name alone, and items compare by JID, so both lists in a group-item
 * pairing stay free of repeats.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace renvevio.JabberLib
{
    /// <summary>
    /// Represents a grouping of <see cref="RosterItem">RosterItems</see>.
    /// </summary>
    public class RosterGroup
        : IComparable
    {
        /// <summary>
        /// Only AddItem and RemoveItem change this list; outside code gets a read-only view.
        /// </summary>
        private readonly List<RosterItem> items = new List<RosterItem>();
        private readonly string name;

        //=======================================================================
        public RosterGroup(string name)
        {
            this.name = name;
        }

        //=======================================================================
        /// <summary>
        /// The name of this roster group.
        /// </summary>
        public string Name
        {
            get { return this.name; }
        }

        //=======================================================================
        /// <summary>
        /// Collection of <see cref="RosterItem">RosterItems</see> that are in this
        /// roster group.
        /// </summary>
        public ReadOnlyCollection<RosterItem> Items
        {
            // Each read wraps the live list in a new read-only view, so later additions show
            // through an earlier view.
            get { return new ReadOnlyCollection<RosterItem>(this.items); }
        }

        //=======================================================================
        /// <summary>
        /// Adds an item to this roster group.
        /// </summary>
        internal void AddItem(RosterItem item)
        {
            // Contains relies on RosterItem.Equals, which compares JIDs, so a second item with the
            // same JID is ignored.
            if (!this.items.Contains(item))
            {
                this.items.Add(item);
            }
        }

        //=======================================================================
        /// <summary>
        /// Removes an item from this roster group.
        /// </summary>
        internal void RemoveItem(RosterItem item)
        {
            // Also matches by JID; removing an item not in the group does nothing.
            this.items.Remove(item);
        }

        #region IComparable Members

        //=======================================================================
        public int CompareTo(object obj)
        {
            // Compares by name; any object that is not a RosterGroup, null included, compares as
            // -1.
            RosterGroup group = obj as RosterGroup;
            if (group != null)
            {
                return this.Name.CompareTo(group.Name);
            }
            return -1;
        }

        #endregion

        //=======================================================================
        public override bool Equals(object obj)
        {
            // Equal exactly when the names compare equal, so two groups with the same name are
            // equal.
            return CompareTo(obj) == 0;
        }

        //=======================================================================
        public override int GetHashCode()
        {
            // Hashes the name, the same field Equals uses.
            return this.name.GetHashCode();
        }
    }
}
