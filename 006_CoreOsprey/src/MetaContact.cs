using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace renvevio.shaim
{
  /// <summary>One person in a group of the contact list: the contacts of every protocol that stand for them.</summary>
  public class MetaContact : INotifyPropertyChanged, IComparable
  {
    private readonly List<ShaimContact> contacts = new List<ShaimContact>();
    private readonly string guid;
    private string displayName;

    public event PropertyChangedEventHandler PropertyChanged;

    public MetaContact(string guid, string displayName)
    {
      this.guid = string.IsNullOrEmpty(guid) ? System.Guid.NewGuid().ToString() : guid;
      this.displayName = displayName;
    }

    /// <summary>The identity of this meta contact, kept across sign-ins in corelist.xml.</summary>
    public string Guid
    {
      get { return guid; }
    }

    /// <summary>The name given to the meta contact, or else that of its first contact.</summary>
    public string DisplayName
    {
      get
      {
        if (!string.IsNullOrEmpty(displayName) || contacts.Count == 0) {
          return displayName ?? "";
        }
        return contacts[0].DisplayName;
      }
      set
      {
        displayName = value;
        OnPropertyChanged("DisplayName");
      }
    }

    /// <summary>The name given to the meta contact itself, as corelist.xml keeps it.</summary>
    internal string GivenName
    {
      get { return displayName; }
    }

    /// <summary>The best status among the contacts.</summary>
    public ContactStatus Status { get; private set; }

    public ContactGroup Parent { get; internal set; }

    public IList<ShaimContact> Contacts
    {
      get { return new ReadOnlyCollection<ShaimContact>(contacts); }
    }

    internal void Add(ShaimContact contact)
    {
      contacts.Add(contact);
      contact.Parent = this;
      UpdateStatus();
    }

    internal void Remove(ShaimContact contact)
    {
      contacts.Remove(contact);
      UpdateStatus();
    }

    internal void UpdateStatus()
    {
      ContactStatus best = ContactStatus.Offline;
      foreach (ShaimContact contact in contacts) {
        if (ContactList.StatusRank(contact.Status) < ContactList.StatusRank(best)) {
          best = contact.Status;
        }
      }
      if (best != Status) {
        Status = best;
        OnPropertyChanged("Status");
      }
    }

    internal void OnPropertyChanged(string property)
    {
      if (PropertyChanged != null) {
        PropertyChanged(this, new PropertyChangedEventArgs(property));
      }
    }

    public int CompareTo(object obj)
    {
      MetaContact other = obj as MetaContact;
      return other == null ? -1 : string.Compare(DisplayName, other.DisplayName, StringComparison.CurrentCultureIgnoreCase);
    }
  }

  /// <summary>A conversation with several people, held by one protocol.</summary>
  public class ChatRoom : MetaContact
  {
    private readonly IProtocolPlugin protocol;

    public ChatRoom(IProtocolPlugin protocol, string name)
      : base(null, name)
    {
      this.protocol = protocol;
    }

    public IProtocolPlugin Protocol
    {
      get { return protocol; }
    }

    /// <summary>The protocol library's own object for this room.</summary>
    public object RawChat { get; set; }

    /// <summary>Whether the UI hides the list of people in the room.</summary>
    public bool SuppressRoomList { get; set; }
  }

  /// <summary>A group of the contact list.</summary>
  public class ContactGroup
  {
    private readonly List<MetaContact> contacts = new List<MetaContact>();
    private readonly ObservableCollection<MetaContact> contactsView = new ObservableCollection<MetaContact>();

    public ContactGroup(string displayName)
    {
      DisplayName = displayName;
    }

    public string DisplayName { get; set; }

    /// <summary>Every meta contact of the group.</summary>
    public List<MetaContact> Contacts
    {
      get { return contacts; }
    }

    /// <summary>The meta contacts the UI shows, filtered and sorted by the contact list's settings.</summary>
    public ObservableCollection<MetaContact> ContactsView
    {
      get { return contactsView; }
    }
  }
}
