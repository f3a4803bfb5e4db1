/*
 * Describes a contact list text column from a spec string whose words are split on spaces and
 * commas. A leading '*' marks the column as flipped. The first word becomes the header, and the
 * second word, when there is one, picks the ContactNameFormat for the data; the standard format is
 * used when there is only one word.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using String = System.String;

namespace DefaultUI {
  /// <summary>
  /// ColumnDefinition should have a subclass for text rows.
  /// </summary>
  public class TextColumnDefinition : ColumnDefinition {
    private StringBuilder rawHeaderText;
    private ContactNameFormat dataDisplay;
    private List<ContactNameFormat> customDataDisplays;
    private ArrayList columnReference;
    private bool isFlipped;
    public StringBuilder Label { get { return (rawHeaderText); } }

    public TextColumnDefinition(String line, int minimumWidth, ColumnHeaderAlign headalign) : base(minimumWidth, 0x20, headalign) {
      String[] delim = { " ", ",", "" };
      String[] param;

      param = line.Split(delim, 8, StringSplitOptions.RemoveEmptyEntries);
      columnReference = new ArrayList(2);
      if(param[0] == "*") {
        isFlipped = true;
        // The flipped case re-splits the text after the '*' so that the marker is not counted as a
        // word.
        param = line.Substring(line.IndexOf('*') + 1).Split(delim, 8, StringSplitOptions.RemoveEmptyEntries);
      } else { isFlipped = false; }
      dataDisplay = null;
      for(int i = 0; i < param.Length; i++) {
        if(i == 0) {
          columnReference.Add(i);
          columnReference.Add(0);
          dataDisplay = (param.Length == 1)
            ? ContactNameFormat.StandardFormat
            : ContactNameFormat.FindColumnSpecification(param[1]);
          continue;
        }
        // Words from the third onward are joined into the second with spaces and then blanked; the
        // format was already chosen from the second word alone.
        for(int n = i + 1; n < param.Length; n++) {
          param[i] = String.Concat(param[i], " ", param[n]);
          param[n] = "";
        }
        break;
      }
      if(isFlipped == true) {
        columnReference.Add(1);
        columnReference.Add(1);
      }

      rawHeaderText = new StringBuilder();
      // columnReference holds two entries per part, and the header repeats the first word once per
      // pair, joined by " - ". For example, "* name, description" leaves four entries and the
      // header "name - name", while "login, pendingmessages, cookie, idle" gives "login".
      for(int i = columnReference.Count / 2; i > 0; i--) {
        rawHeaderText.Append(param[0]);
        if(i >= 2) {
          rawHeaderText.Append(" - ");
        }
      }
    }

    public List<ContactNameFormat> CustomColumns {
      get { return (customDataDisplays); }
      set { customDataDisplays = value; }
    }

    public ContactNameFormat DisplayInformation {
      get { return (dataDisplay); }
    }

    //Nested region: Common defauly members 
    static ContactNameFormat nameFormatter = ContactNameFormat.FindColumnSpecification("first");

    public static ContactNameFormat NameFormatter {
      get { return (nameFormatter); }
      set { nameFormatter = value; }
    }
  }
}
