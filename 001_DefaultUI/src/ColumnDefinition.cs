using System.Collections.Generic;
using System.Windows;

namespace DefaultUI {
  /// <summary>
  /// How a column header is aligned.
  /// </summary>
  public enum ColumnHeaderAlign {
    Left,
    Right,
    Justify
  }

  /// <summary>
  /// A column of the older contact list views: its widths, header alignment and styles.
  /// </summary>
  public class ColumnDefinition {
    public ColumnDefinition(int minimumWidth, int width, ColumnHeaderAlign headerAlign)
      : this(minimumWidth, width, headerAlign, null, null) { }

    public ColumnDefinition(int minimumWidth, int width, ColumnHeaderAlign headerAlign, Style headerStyle, Style cellStyle) {
      MinimumWidth = minimumWidth;
      Width = width;
      HeaderAlign = headerAlign;
      HeaderStyle = headerStyle;
      CellStyle = cellStyle;
    }

    public int MinimumWidth { get; private set; }
    public int Width { get; private set; }
    public ColumnHeaderAlign HeaderAlign { get; private set; }
    public Style HeaderStyle { get; private set; }
    public Style CellStyle { get; private set; }
  }

  /// <summary>
  /// The columns of a contact list view, left to right.
  /// </summary>
  public class ColumnCollection : List<ColumnDefinition> {
    public ColumnCollection(IEnumerable<ColumnDefinition> columns) : base(columns) { }
  }
}
