/*
 * ListBox-derived tooltip control whose constructor only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace DefaultUI
{
	public partial class MetaContactToolTip : ListBox
	{
		public MetaContactToolTip()
		{
			this.InitializeComponent();
		}
	}
}
