/*
 * Holds the column layouts of contact list windows. The narrow, wide and current layouts and the
 * name format are static, so setting ColumnDefinitions on one window changes it for every
 * IContactList.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using renvevio.shaim;

namespace DefaultUI {
	public partial class IContactList {
		static List<ColumnDefinition> Columns;
		static ContactNameFormat CurrentColumnSpecification;
		public static List<ColumnDefinition> NarrowColumnDefinitions { get; set; }
		public static List<ColumnDefinition> WideColumnDefinitions { get; set; }

		public int Instance { get { return (buttonInstanceID); } }

		public List<ColumnDefinition> ColumnDefinitions {
			get { return (Columns); }
			set { Columns = value; }
		}

		public static ContactNameFormat CurrentColumnSpecifications {
			get { return CurrentColumnSpecification; }
			set { CurrentColumnSpecification = value; }
		}
	}
}
