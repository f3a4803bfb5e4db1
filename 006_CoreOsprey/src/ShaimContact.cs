using System;

namespace renvevio.shaim
{
  /// <summary>What a protocol knows about a contact beyond its name and status.</summary>
  public class ShaimContactInfo
  {
    public string Email { get; set; }
    public bool IsMobile { get; set; }
    public string Profile { get; set; }
    public string StatusMessage { get; set; }
    public string IconPath { get; set; }
    public int IdleTime { get; set; }
  }

  /// <summary>One contact of one protocol.  Several of them may stand for one person in a <see cref="MetaContact"/>.</summary>
  public class ShaimContact : IComparable
  {
    private readonly IProtocolPlugin protocol;
    private readonly ShaimContactInfo info = new ShaimContactInfo();
    private string alias;

    public ShaimContact(IProtocolPlugin protocol, string name)
    {
      this.protocol = protocol;
      Name = name;
    }

    /// <summary>The contact's account name on its network.</summary>
    public string Name { get; set; }

    public string Alias
    {
      get { return alias; }
      set
      {
        alias = value;
        if (Parent != null) {
          Parent.OnPropertyChanged("DisplayName");
        }
      }
    }

    public string DisplayName
    {
      get { return string.IsNullOrEmpty(alias) ? Name : alias; }
    }

    /// <summary>The protocol library's own object for this contact.</summary>
    public object RawContact { get; set; }

    public ShaimContactInfo Info
    {
      get { return info; }
    }

    public ContactStatus Status { get; internal set; }

    public IProtocolPlugin Protocol
    {
      get { return protocol; }
    }

    public MetaContact Parent { get; internal set; }

    public ContactGroup Group
    {
      get { return Parent == null ? null : Parent.Parent; }
    }

    public int CompareTo(object obj)
    {
      ShaimContact other = obj as ShaimContact;
      return other == null ? -1 : string.Compare(DisplayName, other.DisplayName, StringComparison.CurrentCultureIgnoreCase);
    }
  }
}
