using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace renvevio.JabberLib.Managers
{
    /// <summary>
    /// Holds the roster of a <see cref="Session"/>.
    /// </summary>
    public class RosterManager
    {
        /// <summary>
        /// Occurs when the roster has come in, and again after each roster push has changed it.
        /// </summary>
        public event RosterFinishedEventHandler RosterFinished;

        public RosterManager(Session session)
        {
            this.session = session;
        }

        //=======================================================================
        /// <summary>
        /// Every roster item, without its groups: a copy, taken under the roster's lock.
        /// </summary>
        public ReadOnlyCollection<RosterItem> UngroupedItems
        {
            get
            {
                // Copying under the lock lets callers iterate while roster pushes add or remove
                // items; later changes never show in the copy.
                lock (this.items)
                {
                    return new ReadOnlyCollection<RosterItem>(new List<RosterItem>(this.items));
                }
            }
        }

        //=======================================================================
        /// <summary>
        /// The group of the items that are in no group.
        /// </summary>
        public RosterGroup NullGroup
        {
            get { return this.nullGroup; }
        }

        //=======================================================================
        /// <summary>
        /// Finds the item of a Jid, adding it when the roster lacks it.
        /// </summary>
        public RosterItem FindItem(Jid jid)
        {
            // Lookup and insert share one lock, so two callers asking for the same Jid get one
            // item, never two.
            lock (this.items)
            {
                RosterItem item = this.items.Find(i => i.JID.Equals(jid));
                if (item == null)
                {
                    item = new RosterItem(jid);
                    this.items.Add(item);
                }
                return item;
            }
        }

        //=======================================================================
        /// <summary>
        /// Takes the item of a Jid out of the roster and out of its groups.
        /// </summary>
        internal void RemoveItem(Jid jid)
        {
            lock (this.items)
            {
                RosterItem item = this.items.Find(i => i.JID.Equals(jid));
                if (item != null)
                {
                    this.items.Remove(item);
                    // The item also leaves the null group, since an item in no group is held
                    // there.
                    foreach (RosterGroup group in item.Groups)
                    {
                        group.RemoveItem(item);
                    }
                    this.nullGroup.RemoveItem(item);
                }
            }
        }

        //=======================================================================
        /// <summary>
        /// Finds the group of a name, adding it when the roster lacks it.
        /// </summary>
        public RosterGroup FindGroup(string name)
        {
            // Names are keys under the default string comparer, so they match case-sensitively.
            // The null group is not in this dictionary, so FindGroup("") makes a second, separate
            // group.
            lock (this.groups)
            {
                RosterGroup group;
                if (!this.groups.TryGetValue(name, out group))
                {
                    group = new RosterGroup(name);
                    this.groups[name] = group;
                }
                return group;
            }
        }

        //=======================================================================
        internal void OnRosterFinished()
        {
            // With no subscriber the event is null and nothing is raised.
            if (this.RosterFinished != null)
            {
                this.RosterFinished(this, new EventArgs());
            }
        }

        private readonly Session session;
        private readonly List<RosterItem> items = new List<RosterItem>();
        private readonly Dictionary<string, RosterGroup> groups = new Dictionary<string, RosterGroup>();
        private readonly RosterGroup nullGroup = new RosterGroup("");
    }
}
