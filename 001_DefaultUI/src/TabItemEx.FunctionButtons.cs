/*
 * Builds one button per toolbar entry that DefaultUISet lists for the conversation window, then
 * those it lists for both locations, into the FunctionButtons panel. The panel is built on load
 * and rebuilt on each ToolbarLocationUpdated until unload drops the subscription. A Menu button
 * opens an HtmlInsertionDialog, and the element chosen there goes to UserInput.InsertElement.
 */
namespace DefaultUI
{
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using renvevio.shaim;

    /// <summary>
    /// The plugins' conversation toolbar buttons (e.g. the emoticon menu) under the message input.
    /// </summary>
    internal partial class TabItemEx
    {
        private void FunctionButtons_Loaded(object sender, RoutedEventArgs e)
        {
            DefaultUISet.Ref.ToolbarLocationUpdated += this.BuildFunctionButtons;
            this.BuildFunctionButtons(ShaimButtonLocation.IMWindow);
        }

        private void FunctionButtons_Unloaded(object sender, RoutedEventArgs e)
        {
            DefaultUISet.Ref.ToolbarLocationUpdated -= this.BuildFunctionButtons;
        }

        private void BuildFunctionButtons(ShaimButtonLocation location)
        {
            // Updates for contact-list buttons leave this panel as it is. IMWindow and Both
            // updates rebuild it.
            if (location == ShaimButtonLocation.ContactList)
            {
                return;
            }

            List<ShaimToolbarButton> items = new List<ShaimToolbarButton>(DefaultUISet.Ref.GetButtonList(ShaimButtonLocation.IMWindow));
            items.AddRange(DefaultUISet.Ref.GetButtonList(ShaimButtonLocation.Both));

            // Clearing first keeps a rebuild from adding every button a second time.
            FunctionButtons.Children.Clear();
            foreach (ShaimToolbarButton item in items)
            {
                Button button = new Button();
                button.Tag = item;
                button.ToolTip = item.Tooltip;
                button.Content = item.Icon == null ? (object)item.Tooltip : new Image { Source = IconSource(item.Icon), Width = 16, Height = 16 };
                button.Click += this.FunctionButton_Click;
                FunctionButtons.Children.Add(button);
            }
        }

        private static ImageSource IconSource(Stream icon)
        {
            // The icon stream belongs to the toolbar entry, which every tab's build reads. The
            // lock keeps one build's rewind and read from interleaving with another's.
            lock (icon)
            {
                if (icon.CanSeek)
                {
                    // Rewinding lets a stream read by an earlier build be decoded again. OnLoad
                    // decodes it fully before the lock is released.
                    icon.Position = 0;
                }

                return BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        // A menu button offers its HTML elements to insert into the message
        private void FunctionButton_Click(object sender, RoutedEventArgs e)
        {
            ShaimToolbarButton item = (sender as Button).Tag as ShaimToolbarButton;
            if (item.Action == ShaimButtonAction.Menu)
            {
                // The editor's font size is truncated to an int, so 12.5 becomes 12.
                HtmlInsertionDialog dialog = new HtmlInsertionDialog(item, (int)UserInput.Editor.FontSize);
                dialog.ItemSelected += UserInput.InsertElement;
                dialog.Owner = ParentWindow;
                dialog.Show();
            }
        }
    }
}
