/*
 * Code-behind for a XAML resource dictionary; construction only loads its markup.
 */
using System.Windows;

namespace DefaultUI
{
	public partial class DefaultLanguage : ResourceDictionary
	{
		public DefaultLanguage()
		{
			this.InitializeComponent();
		}
	}
}
