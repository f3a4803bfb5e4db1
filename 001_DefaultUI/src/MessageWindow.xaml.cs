namespace DefaultUI
{
    using renvevio.shaim;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// The Message Window that has a TabControl in it and the
    /// associated procedures for handling the tabs.
    /// </summary>
    internal partial class MessageWindow : Window
    {
        /// <summary>
        /// The tab interface that holds all of the conversations.
        /// </summary>
        private TabControl tabControl;

        /// <summary>
        /// The current contact.
        /// </summary>
        private MetaContact _contact;

        /// <summary>
        /// This caches the native window handle once it is non-zero.
        /// </summary>
        private IntPtr hWnd = IntPtr.Zero;

        private readonly ICore shaimCore;

        /// <summary>
        /// Indicates whether the window is closing.
        /// </summary>
        private bool windowClosing = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageWindow"/> class.
        /// </summary>
        public MessageWindow(ICore core)
        {
            this.InitializeComponent();
            this.shaimCore = core;
            DefaultUISet.Ref.MenuUpdated += new MenuUpdatedHandler(this.BuildPluginMenu);

            // Geometry comes from MessageManager's static fields. NaN for Left or Top leaves
            // positioning to WPF.
            this.Left = MessageManager.WindowLeft;
            this.Top = MessageManager.WindowTop;
            this.Height = MessageManager.WindowHeight;
            this.Width = MessageManager.WindowWidth;
        }

        /// <summary>
        /// Handle Control-NUMBER hotkey tab selection.
        /// </summary>
        /// <param name="sender">
        /// Standard sender object.
        /// </param>
        /// <param name="e">
        /// The KeyEventArgs event arguments.
        /// </param>
        /// <remarks>
        /// This needs to be done at the Preview event for some reason.
        /// </remarks>
        private void MessageWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TabControl t = this.GetTabControl();

            if (t != null)
            {
                // Only Control alone matches. Ctrl+Shift+digit is not treated as tab selection.
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    if (e.Key >= Key.D0 && e.Key <= Key.D9)
                    {
                        // D1 maps to 0 and D9 to 8. D0 gives -1, which becomes 9, the tenth tab.
                        // For example, Ctrl+3 selects index 2.
                        int i = ((int)e.Key) - ((int)Key.D1);
                        if (i < 0)
                        {
                            i = 9;
                        }

                        if (i < t.Items.Count)
                        {
                            t.SelectedIndex = i;
                        }

                        // The key is marked handled even when no tab exists at that index, so the
                        // digit is not typed into the input.
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Handle Control-W and Control-F4 to close windows.
        /// </summary>
        /// <param name="sender">
        /// Standard sender object.
        /// </param>
        /// <param name="e">
        /// The KeyEventArgs event arguments.
        /// </param>
        /// <remarks>
        /// This needs to be done at the normal KeyDown event for some
        /// reason. If you try to do it during the Preview event it will
        /// forcibly close the window without asking for confirmation.
        /// </remarks>
        private void MessageWindow_KeyDown(object sender, KeyEventArgs e)
        {
            TabControl tc = this.GetTabControl();

            // Any key press in the window clears the unread mark on the selected tab.
            if (tc.SelectedIndex != -1)
            {
                this.SetDefaultColor(tc.SelectedItem as TabItemEx);
            }

            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case Key.F4:
                        this.CloseTab_Click(sender, e);
                        e.Handled = true;
                        break;
                    case Key.W:
                        this.CloseTab_Click(sender, e);
                        e.Handled = true;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Mouse down on the window; nothing is done here.
        /// </summary>
        /// <param name="sender">
        /// Standard sender object.
        /// </param>
        /// <param name="e">
        /// The MouseButtonEventArgs event arguments.
        /// </param>
        private void MessageWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Called before the main window is ready to close.
        /// Close all tabs before closing.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void MessageWindow_Closing(object sender, CancelEventArgs e)
        {
            // This is set first so CloseConversation does not call Close again from inside this
            // Closing handler.
            this.windowClosing = true;
            TabControl tc = this.GetTabControl();
            // Tabs are copied to a list first because CloseConversation removes them from
            // tc.Items. Removing from the live collection while enumerating it would throw.
            List<TabItemEx> l = new List<TabItemEx>();
            foreach (TabItemEx tix in tc.Items)
            {
                l.Add(tix);
            }

            foreach (TabItemEx tix in l)
            {
                this.CloseConversation(tix.Contact);
            }

            // MessageManager saves these static values, and the next MessageWindow starts from
            // them.
            MessageManager.WindowLeft = this.Left;
            MessageManager.WindowTop = this.Top;
            MessageManager.WindowHeight = this.Height;
            MessageManager.WindowWidth = this.Width;
        }

        /// <summary>
        /// Get a TabItemEx for requested contact, creating a new one if
        /// there is not already one there.
        /// </summary>
        /// <param name="smc">MetaContact for the conversation.</param>
        /// <param name="create">
        /// True if the conversation should be created if it doesn't already exist.
        /// </param>
        /// <param name="bringtofront">
        /// True if the conversation should be brought to the top if it already exists.
        /// </param>
        /// <returns>The requested <see cref="TabItemEx"/>, or null if it doesn't exist.</returns>
        public TabItemEx GetConversation(MetaContact smc, bool create, bool bringtofront)
        {
            TabControl tc = this.GetTabControl();

            TabItemEx target = null;
            foreach (TabItemEx tix in tc.Items)
            {
                // Tabs are matched by CompareTo returning 0, and the first match wins.
                if (tix.Contact.CompareTo(smc) == 0)
                {
                    target = tix;
                    break;
                }
            }

            if (target != null)
            {
                if (bringtofront)
                {
                    tc.SelectedIndex = tc.Items.IndexOf(target);
                }

                // The window is shown even when an existing tab is found without being brought to
                // the front.
                this.Show();
                return target;
            }

            if (!create)
            {
                return null;
            }

            // Add the conversation
            target = new TabItemEx(this.shaimCore);
            target.ParentWindow = this;
            target.Contact = smc;
            // The tab's own current values serve as defaults when the settings are absent.
            target.UserInput.IsSpellCheckEnabled = this.shaimCore.LoadSetting("Conversations", "SpellCheck", target.UserInput.IsSpellCheckEnabled);
            target.UserInput.ShowFormattingToolbar = this.shaimCore.LoadSetting("Conversations", "ShowFormattingToolbar", target.UserInput.ShowFormattingToolbar);
            tc.Items.Add(target);
            this.Show();

            // Notify plugins that the conversation has opened
            this.shaimCore.RaiseInternalEvent("ConversationOpened", new object[] { smc });

            // Jump to the end of the conversation now that it has finished loading.
            target.ConversationDisplay.Loaded += (object d, RoutedEventArgs e) =>
            {
                // Scrolling is deferred to Loaded because the display has no content extent before
                // then.
                target.ConversationDisplay.ScrollToEnd();
            };

            if (bringtofront)
            {
                // The new tab was appended, so it is the last index.
                tc.SelectedIndex = tc.Items.Count - 1;
                this.SetTabFocus(target);
            }

            return target;
        }

        /// <summary>
        /// Get the tab control.
        /// </summary>
        /// <returns>
        /// Returns the current tab control instance.
        /// </returns>
        public TabControl GetTabControl()
        {
            // The result is cached once found and never re-scanned. It returns null until a
            // TabControl has been added to MessageContainer.
            if (this.tabControl == null)
            {
                foreach (System.Windows.UIElement elem in this.MessageContainer.Children)
                {
                    if (elem is TabControl)
                    {
                        this.tabControl = elem as TabControl;
                        break;
                    }
                }
            }

            return this.tabControl;
        }

        /// <summary>
        /// Sets the position of the tab control.
        /// </summary>
        public void SetTabPosition()
        {
            long i = this.shaimCore.LoadSetting("Conversation", "TabPosition", 0L);
            // 0 is Top, 1 Bottom, 2 Left and 3 Right. Any other value leaves the placement
            // unchanged. The default is 0.
            if ((i >= 0) && (i <= 3))
            {
                switch (i)
                {
                    case 0:
                        this.GetTabControl().TabStripPlacement = System.Windows.Controls.Dock.Top;
                        break;
                    case 1:
                        this.GetTabControl().TabStripPlacement = System.Windows.Controls.Dock.Bottom;
                        break;
                    case 2:
                        this.GetTabControl().TabStripPlacement = System.Windows.Controls.Dock.Left;
                        break;
                    case 3:
                        this.GetTabControl().TabStripPlacement = System.Windows.Controls.Dock.Right;
                        break;
                    default:
                        break;
                }
            }
        }

        public void SetTabFocus()
        {
            this.SetTabFocus(this.GetTabControl().SelectedItem as TabItemEx);
        }

        private void SetTabFocus(TabItemEx tix)
        {
            if (tix != null)
            {
                // The display is focused before the input, so the input box ends up with keyboard
                // focus. The tab's unread mark is cleared as well.
                tix.BringIntoView();
                tix.VerifyParent();
                tix.ConversationDisplay.Focus();
                tix.UserInput.UserInput.Focus();
                this.SetDefaultColor(tix);
            }
        }

        public void SetDefaultColor(TabItemEx tix)
        {
            tix.IsMessageUnread = false;
        }

        public void SelectConversation(MetaContact smc)
        {
            TabControl tc = this.GetTabControl();
            // The loop has no break, so the last matching tab ends up selected.
            for (int i = 0; i < tc.Items.Count; i++)
            {
                if ((tc.Items[i] as TabItemEx).Contact.CompareTo(smc) == 0)
                {
                    tc.SelectedIndex = i;
                }
            }
        }

        /// <summary>
        /// Close the conversation where the nick matches smc subject.
        /// </summary>
        /// <param name="smc">
        /// The nick of the user with which the conversation is desired.
        /// </param>
        public void CloseConversation(MetaContact smc)
        {
            TabControl tc = this.GetTabControl();
            for (int i = 0; i < tc.Items.Count; i++)
            {
                if ((tc.Items[i] as TabItemEx).Contact.CompareTo(smc) == 0)
                {
                    // ConversationClosed is raised before the tab is removed and carries that
                    // tab's contact.
                    this.shaimCore.RaiseInternalEvent("ConversationClosed", new object[] { (tc.Items[i] as TabItemEx).Contact });
                    tc.Items.RemoveAt(i);
                    if (tc.Items.Count > 0)
                    {
                        // This selects the tab that moved into the removed slot.
                        tc.SelectedIndex = i;
                    }
                }
            }

            // A chat room is left even when no tab matched. Any exception from leaving is
            // swallowed, including when the protocol is not an IChatProtocolPlugin.
            if (smc is ChatRoom)
            {
                ChatRoom cr = smc as ChatRoom;
                try
                {
                    (cr.Protocol as IChatProtocolPlugin).LeaveChat(cr);
                }
                catch { }
            }

            // The window closes itself when its last tab goes, except while it is already closing.
            if (tc.Items.Count == 0)
            {
                if (!this.windowClosing)
                {
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Gets or sets the current contact.
        /// </summary>
        public MetaContact Contact
        {
            get
            {
                return this._contact;
            }

            set
            {
                this._contact = value;

                // Chat rooms get Invite. Individual contacts get the contact card and Send File
                // instead.
                if (this._contact is ChatRoom)
                {
                    this.InviteMenu.IsEnabled = true;
                    this.InviteMenu.Visibility = Visibility.Visible;

                    this.ShowContactCardMenu.IsEnabled = false;
                    this.ShowContactCardMenu.Visibility = Visibility.Collapsed;

                    this.SendFileMenu.IsEnabled = false;
                    this.SendFileMenu.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.InviteMenu.IsEnabled = false;
                    this.InviteMenu.Visibility = Visibility.Collapsed;

                    this.ShowContactCardMenu.IsEnabled = true;
                    this.ShowContactCardMenu.Visibility = Visibility.Visible;

                    this.SendFileMenu.IsEnabled = true;
                    this.SendFileMenu.Visibility = Visibility.Visible;
                }

                this.DataContext = this._contact;
            }
        }

        public IntPtr Handle
        {
            get
            {
                // WindowInteropHelper returns Zero before the window's source exists. Only a
                // non-zero handle is cached, so early calls retry later.
                if (this.hWnd == IntPtr.Zero)
                {
                    this.hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                }

                return this.hWnd;
            }
        }

        /// <summary>
        /// Called when the selected tab is changed.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        public void TabControlSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when no tab is selected. The contact then stays as it was, and
            // BuildPluginMenu returns early.
            TabItemEx tix = (sender as TabControl).SelectedItem as TabItemEx;
            if (tix != null)
            {
                this.Contact = tix.Contact;
            }

            this.BuildPluginMenu(ShaimMenuLocation.IMWindowContactMenu);
        }

        /// <summary>
        /// Use the mousewheel to scroll through tabs.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">The MouseWheelEventArgs event args.</param>
        public void TabPanel_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            TabControl tc = this.GetTabControl();

            if (tc != null)
            {
                // Wheel up (Delta > 0) moves to the previous tab and wheel down to the next. C# %
                // keeps the dividend's sign, so index 0 going up gives -1, which wraps to the last
                // tab. With 3 tabs at index 2, going down gives 3 % 3 = 0.
                int tabIndex = (tabControl.SelectedIndex + (e.Delta > 0 ? -1 : 1)) % tabControl.Items.Count;
                if (tabIndex >= 0)
                    tabControl.SelectedIndex = tabIndex;
                else
                    tabControl.SelectedIndex = tabControl.Items.Count - 1;
            }
        }

        /// <summary>
        /// The plugin menu changed. Set the visibility of the plugin submenu.
        /// </summary>
        /// <param name="location">Which menu changed.</param>
        private void BuildPluginMenu(ShaimMenuLocation location)
        {
            // Only the contact menu belongs to this window. Other menu updates are ignored.
            if (ShaimMenuLocation.IMWindowContactMenu != location)
            {
                return;
            }

            TabControl tc = this.GetTabControl();
            // The plugin menu is built only while a conversation tab is selected.
            if (tc == null || !(tc.SelectedItem is TabItemEx))
            {
                return;
            }

            MenuGeneration.BuildMenu(DefaultUISet.Ref.GetMenuList(location), this.PluginMenu, this.shaimCore);
            // An empty plugin menu is collapsed and disabled rather than shown empty.
            this.PluginMenu.Visibility = this.PluginMenu.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            this.PluginMenu.IsEnabled = this.PluginMenu.Items.Count > 0;
        }

        #region Menu Items
        /// <summary>
        /// Select a user to invite to a conversation.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void InviteMenu_Click(object sender, RoutedEventArgs e)
        {
            OutgoingInviteWindow oiw = new OutgoingInviteWindow(shaimCore, OutgoingInvitationType.ChatInvite, this._contact);
            oiw.Closed += (object d, EventArgs m) =>
            {
                oiw = null;
            };

            oiw.Show();
        }

        /// <summary>
        /// Show the contact card window.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void ShowContactCardMenu_Click(object sender, RoutedEventArgs e)
        {
            Mouse.SetCursor(Cursors.Wait);

            ContactCardWindow ccw = DefaultUISet.ContactCardWindow;
            // The card opens to the left of the window, or to the right when it would cross screen
            // x = 0. With Left 100 and a card width of 300, it goes to Left + Width.
            if (this.Left - ccw.Width < 0)
                ccw.Left = this.Left + this.Width;
            else
                ccw.Left = this.Left - ccw.Width;
            // Tag passes this window's bounds to the card window.
            ccw.Tag = new Rect(this.Left, this.Top, this.Width, this.Height);
            ccw.DataContext = this._contact;
            // Now show it!
            ccw.ShowElement();

            Mouse.SetCursor(Cursors.Arrow);
        }

        /// <summary>
        /// Select a user to invite to file transfer.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void SendFileMenu_Click(object sender, RoutedEventArgs e)
        {
            OutgoingInviteWindow oiw = new OutgoingInviteWindow(shaimCore, OutgoingInvitationType.FileTransfer, this._contact);
            oiw.Closed += (object d, EventArgs m) =>
            {
                oiw = null;
            };

            oiw.Show();
        }

        /// <summary>
        /// Close the current conversation.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            TabControl tc = this.GetTabControl();
            TabItemEx tix = tc.SelectedItem as TabItemEx;
            if (tix != null)
            {
                this.CloseConversation(tix.Contact);
            }
        }
        #endregion

        #region Paste and Clipboard commands
        /// <summary>
        /// Copy the selection.
        /// </summary>
        /// <param name="sender">The edit menu item.</param>
        /// <param name="e">Unused.</param>
        private void CopyMenu_Click(object sender, RoutedEventArgs e)
        {
            TabControl tc = this.GetTabControl();
            TabItemEx tix = tc.SelectedItem as TabItemEx;
            if (tix != null)
            {
                tix.UserInput.UserInput.Copy();
            }
        }

        /// <summary>
        /// Cut the selection.
        /// </summary>
        /// <param name="sender">The edit menu item.</param>
        /// <param name="e">Unused.</param>
        private void CutMenu_Click(object sender, RoutedEventArgs e)
        {
            TabControl tc = this.GetTabControl();
            TabItemEx tix = tc.SelectedItem as TabItemEx;
            if (tix != null)
            {
                tix.UserInput.UserInput.Cut();
            }
        }

        /// <summary>
        /// Paste the clipboard contents.
        /// </summary>
        /// <param name="sender">The edit menu item.</param>
        /// <param name="e">Unused.</param>
        private void PasteMenu_Click(object sender, RoutedEventArgs e)
        {
            TabControl tc = this.GetTabControl();
            TabItemEx tix = tc.SelectedItem as TabItemEx;
            if (tix != null)
            {
                tix.UserInput.UserInput.Paste();
            }
        }

        /// <summary>
        /// Paste as unformatted text.
        /// </summary>
        /// <param name="sender">The edit menu item.</param>
        /// <param name="e">Unused.</param>
        private void PasteTextMenu_Click(object sender, RoutedEventArgs e)
        {
            TabControl tc = this.GetTabControl();
            TabItemEx tix = tc.SelectedItem as TabItemEx;
            if (tix != null)
            {
                tix.UserInput.UserInput.PastePlainText();
            }
        }
        #endregion

        #region Dynamic plugin menu
        /// <summary>
        /// Refresh the dynamic menu on opening.
        /// </summary>
        /// <param name="sender">A MenuItem, either root or submenu.</param>
        /// <param name="e">The RoutedEventArgs event args.</param>
        private void DynamicMenuItem_Opened(object sender, RoutedEventArgs e)
        {
            // Opened bubbles up from submenus. Only the menu item that raised it is refreshed.
            if (e.OriginalSource != sender)
            {
                return;
            }

            MenuItem smw = sender as MenuItem;

            // Force the sender to refresh - but we know that all HR items are MenuItems.
            smw.Items.Refresh();
        }

        /// <summary>
        /// Call the trigger for a menu item.
        /// </summary>
        /// <param name="sender">The MenuItem that was clicked on.</param>
        /// <param name="e">The click event args.</param>
        private void DynamicMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Get the menu item that was clicked on.
            MenuItem smw = e.OriginalSource as MenuItem;

            if (smw != null)
            {
                ShaimMenuItem smi = smw.Tag as ShaimMenuItem;
                if (smi != null)
                {
                    TabItemEx t = this.GetTabControl() == null ? null : this.GetTabControl().SelectedItem as TabItemEx;

                    switch (smi.Special)
                    {
                        case ShaimMenuSpecialType.Activity:
                            break;
                        case ShaimMenuSpecialType.Status:
                            break;
                        case ShaimMenuSpecialType.None:
                        default:
                            break;
                    }

                    // The trigger receives the selected tab's contact as its only argument.
                    if (smi.Trigger != null)
                    {
                        smi.Trigger(smi, new object[] { t.Contact });
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// GotFocus event occurred.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void MessageWindow_GotFocus(object sender, RoutedEventArgs e)
        {
            // This acts only when the window itself gets focus, not when focus bubbles up from a
            // child. Focus is then pushed to the selected tab's input.
            if (e.OriginalSource == this)
            {
                TabControl tc = this.GetTabControl();
                TabItemEx tix = tc.SelectedItem as TabItemEx;
                if (tix != null)
                {
                    this.SetTabFocus(tix);
                }
            }
        }

        /// <summary>
        /// Activated event occurred.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void MessageWindow_Activated(object sender, EventArgs e)
        {
            // On activation, focus moves to the selected tab's input and its unread mark is
            // cleared.
            TabControl tc = this.GetTabControl();
            TabItemEx tix = tc.SelectedItem as TabItemEx;
            if (tix != null)
            {
                this.SetTabFocus(tix);
            }
        }
    }
}
