/*
 * Collapsible panel that exposes an error hyperlink. The Expanded property, toggled by HideShow,
 * resizes the panel and swaps the toggle button's glyph resource.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DefaultUI
{
	public partial class ErrorDisplayPanel : StackPanel
	{
		private bool expanded = true;

		public ErrorDisplayPanel()
		{
			this.InitializeComponent();
		}

		public Hyperlink ErrorDisplayLink
		{
			get { return ErrorDisplayHyperlink; }
		}

		public bool Expanded
		{
			get { return expanded; }

			set
			{
				// Show or hide only on an actual change, so repeated assignments don't redo the
				// resize.
				if (value == true && expanded == false)
				{
					ShowMe();
				}
				else if (value == false && expanded == true)
				{
					HideMe();
				}

				expanded = value;
			}
		}

		public void HideShow(object sender, RoutedEventArgs e)
		{
			Expanded = !Expanded;
		}

		public void ShowMe()
		{
			this.Height = Double.NaN;
			toggleButton.Content = this.FindResource("buttonDownGlyph");
		}

		public void HideMe()
		{
			// Collapsing shrinks the panel to the toggle button's rendered height. ShowMe's NaN
			// height restores automatic sizing.
			this.Height = toggleButton.ActualHeight;
			toggleButton.Content = this.FindResource("buttonUpGlyph");
		}
	}
}
