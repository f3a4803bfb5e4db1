/*
 * ListBox that shows configuration prompts and numbers the tab order of their value controls,
 * starting at TabIndexStart. It clears any selection at once, so items never stay selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using renvevio.shaim;

namespace DefaultUI.Controls
{
	public partial class DataPromptList : ListBox
	{
		private int _tabindexstart = 0;

		public DataPromptList()
		{
			this.InitializeComponent();
		}

		public int TabIndexStart
		{
			get { return _tabindexstart; }
			set { _tabindexstart = value; }
		}

		public ReadOnlyCollection<ShaimConfigPrompt> DataPrompts
		{
			get { return this.ItemsSource as ReadOnlyCollection<ShaimConfigPrompt>; }

			set 
			{
				this.ItemsSource = value;

				foreach (object prompt in this.ItemsSource)
				{
					// Each container's second child is taken as the value control. Items without a
					// generated container are skipped and get no tab index.
					StackPanel item = ItemContainerGenerator.ContainerFromItem(prompt) as StackPanel;
					if (item != null)
					{
						Control valueCtrl = item.Children[1] as Control;
						// The post-increment also advances TabIndexStart, so a later assignment
						// continues the numbering.
						valueCtrl.TabIndex = _tabindexstart++;
					}
				}
			}
		}

		private void BrowseButton_Click(object sender, RoutedEventArgs e)
		{
		}

		private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			this.SelectedIndex = -1;
			
			// I don't like this event propagating
			e.Handled = true;
		}
	}
}
