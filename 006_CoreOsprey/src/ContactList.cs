using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Xml;

namespace renvevio.shaim
{
  /// <summary>The contacts of all signed-in protocols, grouped, with the contacts that stand for one person
  /// merged into a <see cref="MetaContact"/>.  The layout (groups, meta contacts and their names) is kept in corelist.xml.</summary>
  public class ContactList : INotifyPropertyChanged
  {
    private const string OfflineGroupName = "Offline";

    private readonly Core core;
    private readonly List<ContactGroup> allGroups = new List<ContactGroup>();
    private readonly ContactGroup notOnList = new ContactGroup("");
    private readonly ObservableCollection<ContactGroup> groups = new ObservableCollection<ContactGroup>();
    private readonly List<ShaimContact> contacts = new List<ShaimContact>();
    private Dictionary<string, string[]> layout;
    private IUIDispatcher dispatcher;
    private bool showEmptyGroups = true;
    private bool showOfflineContacts = true;
    private bool useOfflineGroup;
    private ContactGroupSorting groupSorting;
    private MetaContactSorting metacontactSorting;

    public event PropertyChangedEventHandler PropertyChanged;

    public ContactList(Core core)
    {
      this.core = core;
    }

    /// <summary>Where the layout is saved (PrefDir/corelist.xml).</summary>
    public string SerializationPath { get; set; }

    /// <summary>The groups the UI shows.</summary>
    public ObservableCollection<ContactGroup> Groups
    {
      get { return groups; }
    }

    public bool ShowEmptyGroups
    {
      get { return showEmptyGroups; }
      set { showEmptyGroups = value; Refresh(); }
    }

    public bool ShowOfflineContacts
    {
      get { return showOfflineContacts; }
      set { showOfflineContacts = value; Refresh(); }
    }

    /// <summary>Whether offline contacts are shown together in an Offline group rather than in their own.</summary>
    public bool UseOfflineGroup
    {
      get { return useOfflineGroup; }
      set { useOfflineGroup = value; Refresh(); }
    }

    public ContactGroupSorting GroupSorting
    {
      get { return groupSorting; }
      set { groupSorting = value; Refresh(); }
    }

    public MetaContactSorting MetacontactSorting
    {
      get { return metacontactSorting; }
      set { metacontactSorting = value; Refresh(); }
    }

    /// <summary>Changes to the bound collections go through the UI set's dispatcher from here on.</summary>
    public void SetUIDispatcher()
    {
      dispatcher = core.UISet == null ? null : core.UISet.CreateDispatcher();
    }

    /// <summary>Registers a contact that is not on the user's list (e.g. someone who sends a message).</summary>
    public ShaimContact RegisterContact(IProtocolPlugin plugin, string name)
    {
      return RegisterContact(plugin, name, 0, "", 0);
    }

    /// <summary>Registers one contact of a protocol in a group.  A contact in several groups is registered once per group;
    /// the group "" means not on the list.</summary>
    public ShaimContact RegisterContact(IProtocolPlugin plugin, string name, int contactIndex, string groupName, int groupIndex)
    {
      ShaimContact contact = new ShaimContact(plugin, name);
      ContactGroup newGroup = null;
      lock (this) {
        LoadLayout();
        ContactGroup group = notOnList;
        if (!string.IsNullOrEmpty(groupName)) {
          group = allGroups.Find(g => g.DisplayName == groupName);
          if (group == null) {
            group = newGroup = new ContactGroup(groupName);
            allGroups.Insert(Math.Max(0, Math.Min(groupIndex, allGroups.Count)), group);
          }
        }

        MetaContact meta = null;
        string[] saved;
        if (layout.TryGetValue(LayoutKey(plugin, name, groupName), out saved)) {
          meta = group.Contacts.Find(m => m.Guid == saved[0]);
          if (meta == null) {
            meta = new MetaContact(saved[0], saved[1]);
          }
        } else if (group != notOnList) {
          // The same account name in the same group on another protocol is the same person
          meta = group.Contacts.Find(m => m.Contacts.Count > 0 && m.Contacts[0].Protocol != plugin &&
            string.Equals(m.Contacts[0].Name, name, StringComparison.OrdinalIgnoreCase));
        }
        if (meta == null) {
          meta = new MetaContact(null, null);
        }
        if (meta.Parent == null) {
          meta.Parent = group;
          group.Contacts.Insert(Math.Max(0, Math.Min(contactIndex, group.Contacts.Count)), meta);
        }
        meta.Add(contact);
        contacts.Add(contact);
      }
      // A new group is shown at once, so that Groups.Count, which callers give as the next group's index, counts it;
      // the contacts are shown when the protocol announces its whole list
      if (newGroup != null) {
        Dispatch(delegate(object[] args) { groups.Add(newGroup); });
      }
      return contact;
    }

    /// <summary>Every registered contact of a protocol with this name, in all groups.</summary>
    public List<ShaimContact> GetFullContacts(IProtocolPlugin plugin, string name)
    {
      lock (this) {
        return contacts.FindAll(c => c.Protocol == plugin && c.Name == name);
      }
    }

    public void UpdateContactStatus(ShaimContact contact, ContactStatus status)
    {
      contact.Status = status;
      if (contact.Parent != null) {
        contact.Parent.UpdateStatus();
      }
      Refresh();
      OnPropertyChanged("Status");
    }

    /// <summary>A protocol has registered its whole list: show it.</summary>
    public void AnnounceMergedList(IProtocolPlugin plugin)
    {
      Refresh();
      OnPropertyChanged("Groups");
    }

    /// <summary>Takes a protocol's contacts out of the list (on disconnect); meta contacts and groups left empty go too.</summary>
    public void Unmerge(IProtocolPlugin plugin)
    {
      lock (this) {
        Remember();
        foreach (ShaimContact contact in contacts.FindAll(c => c.Protocol == plugin)) {
          MetaContact meta = contact.Parent;
          meta.Remove(contact);
          contacts.Remove(contact);
          if (meta.Contacts.Count == 0) {
            meta.Parent.Contacts.Remove(meta);
          }
        }
        allGroups.RemoveAll(g => g.Contacts.Count == 0);
      }
      Refresh();
      OnPropertyChanged("Groups");
    }

    /// <summary>Writes the layout of the list to <see cref="SerializationPath"/>.</summary>
    public void Save()
    {
      if (string.IsNullOrEmpty(SerializationPath)) {
        return;
      }
      lock (this) {
        LoadLayout();
        Remember();
        XmlDocument doc = new XmlDocument();
        XmlElement root = doc.CreateElement("corelist");
        doc.AppendChild(root);
        foreach (KeyValuePair<string, string[]> pair in layout) {
          string[] key = pair.Key.Split('\n');
          XmlElement contact = doc.CreateElement("contact");
          contact.SetAttribute("plugin", key[0]);
          contact.SetAttribute("name", key[1]);
          contact.SetAttribute("group", key[2]);
          contact.SetAttribute("guid", pair.Value[0]);
          if (pair.Value[1] != null) {
            contact.SetAttribute("meta", pair.Value[1]);
          }
          root.AppendChild(contact);
        }
        doc.Save(SerializationPath);
      }
    }

    private void LoadLayout()
    {
      if (layout != null) {
        return;
      }
      layout = new Dictionary<string, string[]>();
      if (string.IsNullOrEmpty(SerializationPath) || !File.Exists(SerializationPath)) {
        return;
      }
      try {
        XmlDocument doc = new XmlDocument();
        doc.Load(SerializationPath);
        foreach (XmlElement contact in doc.DocumentElement.SelectNodes("contact")) {
          string key = contact.GetAttribute("plugin") + "\n" + contact.GetAttribute("name") + "\n" + contact.GetAttribute("group");
          layout[key] = new string[] { contact.GetAttribute("guid"), contact.HasAttribute("meta") ? contact.GetAttribute("meta") : null };
        }
      } catch (XmlException ex) {
        core.LogMessage(null, ShaimLogLevel.Warning, "Couldn't read {0}: {1}", SerializationPath, ex.Message);
      }
    }

    // Takes the current place of every listed contact into the layout
    private void Remember()
    {
      foreach (ShaimContact contact in contacts) {
        if (contact.Group != notOnList) {
          layout[LayoutKey(contact.Protocol, contact.Name, contact.Group.DisplayName)] = new string[] { contact.Parent.Guid, contact.Parent.GivenName };
        }
      }
    }

    private static string LayoutKey(IProtocolPlugin plugin, string name, string groupName)
    {
      ShaimPluginInfo info = plugin.PluginInfo;
      return (info == null ? "" : info.PluginName) + "\n" + name + "\n" + groupName;
    }

    /// <summary>Orders statuses from the most to the least available.</summary>
    internal static int StatusRank(ContactStatus status)
    {
      if ((status & ContactStatus.Online) != 0) {
        return (status & (ContactStatus.Away | ContactStatus.Idle)) != 0 ? 1 : 0;
      }
      if ((status & (ContactStatus.Away | ContactStatus.Idle | ContactStatus.Typing)) != 0) {
        return 1;
      }
      return (status & ContactStatus.Invisible) != 0 ? 2 : 3;
    }

    // Rebuilds what the UI shows from the groups, by the view settings
    private void Refresh()
    {
      List<ContactGroup> shown = new List<ContactGroup>();
      lock (this) {
        ContactGroup offline = new ContactGroup(OfflineGroupName);
        foreach (ContactGroup group in allGroups) {
          List<MetaContact> metas = group.Contacts.FindAll(m => showOfflineContacts || m.Status != ContactStatus.Offline);
          if (useOfflineGroup) {
            offline.Contacts.AddRange(metas.FindAll(m => m.Status == ContactStatus.Offline));
            metas.RemoveAll(m => m.Status == ContactStatus.Offline);
          }
          SetView(group, metas);
          if (showEmptyGroups || metas.Count > 0) {
            shown.Add(group);
          }
        }
        if (groupSorting == ContactGroupSorting.Alpha) {
          shown.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCultureIgnoreCase));
        } else if (groupSorting == ContactGroupSorting.Status) {
          shown.Sort((a, b) => b.ContactsView.Count - a.ContactsView.Count);
        }
        if (offline.Contacts.Count > 0) {
          SetView(offline, new List<MetaContact>(offline.Contacts));
          shown.Add(offline);
        }
      }
      Dispatch(delegate(object[] args) {
        groups.Clear();
        foreach (ContactGroup group in shown) {
          groups.Add(group);
        }
      });
    }

    private void SetView(ContactGroup group, List<MetaContact> metas)
    {
      if (metacontactSorting == MetaContactSorting.Alpha) {
        metas.Sort((a, b) => a.CompareTo(b));
      } else if (metacontactSorting == MetaContactSorting.Status) {
        metas.Sort((a, b) => StatusRank(a.Status) != StatusRank(b.Status) ? StatusRank(a.Status) - StatusRank(b.Status) : a.CompareTo(b));
      }
      Dispatch(delegate(object[] args) {
        group.ContactsView.Clear();
        foreach (MetaContact meta in metas) {
          group.ContactsView.Add(meta);
        }
      });
    }

    private void Dispatch(DispatcherDelegate change)
    {
      if (dispatcher != null) {
        dispatcher.Invoke(change);
      } else {
        change(null);
      }
    }

    private void OnPropertyChanged(string property)
    {
      if (PropertyChanged != null) {
        PropertyChanged(this, new PropertyChangedEventArgs(property));
      }
    }
  }
}
