using System.Collections.Generic;

namespace DefaultUI {
  /// <summary>
  /// A named way of showing a contact in a text column ("name", "first", "description", ...).
  /// </summary>
  public class ContactNameFormat {
    static readonly Dictionary<string, ContactNameFormat> formats = new Dictionary<string, ContactNameFormat>();

    ContactNameFormat(string name) {
      Name = name;
    }

    public string Name { get; private set; }

    /// <summary>
    /// The format of a column that names no other.
    /// </summary>
    public static ContactNameFormat StandardFormat {
      get { return FindColumnSpecification("name"); }
    }

    /// <summary>
    /// The one format of the given name.
    /// </summary>
    public static ContactNameFormat FindColumnSpecification(string name) {
      lock(formats) {
        ContactNameFormat format;
        if(!formats.TryGetValue(name, out format)) {
          format = new ContactNameFormat(name);
          formats.Add(name, format);
        }
        return format;
      }
    }
  }
}
