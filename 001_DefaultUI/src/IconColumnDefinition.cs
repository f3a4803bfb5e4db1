using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DefaultUI {
  /// <summary>
  /// ColumnDefinition should have a subclass for icon rows.
  /// </summary>
  public class IconColumnDefinition : ColumnDefinition {
    //Nested Region: Static Fields
    static Style defaultHeaderStyle;
    static Style defaultCellStyle;
    //Nested Region: Instance Fields
    List<Binding> bindings;
    Icon[,] displayIcons;

    /// <summary>
    /// Width is passed to the base twice.
    /// </summary>
    public IconColumnDefinition(int iteration, int width, ColumnHeaderAlign headeralign)
      : base(width, width, headeralign, defaultHeaderStyle, defaultCellStyle)
		{
      // 90 is only the initial capacity; the list grows.
      bindings = new List<Binding>(90);
      // The icon grid is fixed at 4 by 3.
      displayIcons = new Icon[4, 3];
    }

    /// <summary>
    /// Specifies DefaultUI skin resources to which a given column shall be bound.
    /// </summary>
    public List<Binding> Bindings {
      get { return bindings; }
      set { bindings = value; }
    }

    /// <summary>
    /// Returns the Icons bound to a given column.
    /// </summary>
    public Icon[,] DisplayInformation {
      // This is the live array, so writing into it changes this column's icons.
      get {
        return (displayIcons);
      }
    }
  }
}
