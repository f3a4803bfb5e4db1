/*
 * Dialog that pages a toolbar button's HTML elements in groups of ten and renders each page's
 * items the first time it is shown. When the user clicks an item, it raises ItemSelected with a
 * converted element and then closes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using renvevio.shaim;

namespace DefaultUI
{
	/// <summary>
	/// Interaction logic for HtmlInsertionDialog.xaml
	/// </summary>
	public partial class HtmlInsertionDialog : Window
	{
		private const int CHUNKSIZE = 10;
		private int currentChunk = 0;
		private int fontSize = 11;
		private readonly HTMLConverter converter = new HTMLConverter();
		private readonly List<List<HTMLInsertionItem>> chunks = new List<List<HTMLInsertionItem>>();

		public event ItemSelectedHandler ItemSelected;

		public HtmlInsertionDialog(ShaimToolbarButton button, int insertionPointFontSize)
		{
			this.InitializeComponent();

			fontSize = insertionPointFontSize;

			// Split the elements into pages of CHUNKSIZE. For example, 23 elements give pages of
			// 10, 10 and 3, matching the capacity 23/10+1 = 3. Each element's Value becomes the
			// item name and its Key the HTML.
			int inChunk = 0;
			chunks.Capacity = (button.Elements.Count / CHUNKSIZE) + 1;

			foreach (var element in button.Elements)
			{
				if (inChunk == 0)
				{
					chunks.Add(new List<HTMLInsertionItem>(CHUNKSIZE));
				}
				
				chunks[chunks.Count - 1].Add(new HTMLInsertionItem(element.Value, element.Key, null));
				if (++inChunk == CHUNKSIZE)
				{
					inChunk = 0;
				}
			}

			LoadChunk(0);
		}

		private void LoadChunk(int number)
		{
			this.Cursor = Cursors.Wait;
			List<HTMLInsertionItem> items = chunks[number];
			foreach (HTMLInsertionItem item in items)
			{
				// Rendered results are cached on the item, so revisiting a page does not convert
				// them again.
				if (item.Rendered == null)
				{
					item.Rendered =
						converter.ConvertSingleHTMLElementToXAML(item.Html, fontSize, false);
				}
			}
			ItemList.ItemsSource = items;
			this.Cursor = Cursors.Arrow;

			currentChunk = number;
			// First and Previous are enabled only past page 0, and Next and Last only before the
			// final page. This keeps the navigation handlers within range.
			PreviousButton.IsEnabled = FirstButton.IsEnabled = (number > 0);
			NextButton.IsEnabled = LastButton.IsEnabled = (number < chunks.Count - 1);
		}

		private void FirstButton_Click(object sender, RoutedEventArgs e)
		{
			LoadChunk(0);
		}

		private void PreviousButton_Click(object sender, RoutedEventArgs e)
		{
			LoadChunk(currentChunk - 1);
		}

		private void NextButton_Click(object sender, RoutedEventArgs e)
		{
			LoadChunk(currentChunk + 1);
		}

		private void LastButton_Click(object sender, RoutedEventArgs e)
		{
			LoadChunk(chunks.Count - 1);
		}

		private void ItemList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ItemList.SelectedIndex = -1;
		}

		private void InsertionItem_Click(object sender, RoutedEventArgs e)
		{
			HTMLInsertionItem item = (sender as Button).Tag as HTMLInsertionItem;
			if (ItemSelected != null)
			{
				// Here the element is converted again with the final flag set to true, rather than
				// reusing the cached preview.
				ItemSelected(converter.ConvertSingleHTMLElementToXAML(item.Html, fontSize, true));
			}

			Close();
		}
	}
}
