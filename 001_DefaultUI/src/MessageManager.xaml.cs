namespace DefaultUI
{
    using renvevio.shaim;
    using renvevio.shaim.Utils;
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Net;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// The UI and main back-end for the Message Manager. This implements
    /// conversation and contact resolving, as well as interaction with
    /// Windows to get flashing alerts on new messages.
    /// </summary>
    public partial class MessageManager : Window
    {
        /// <summary>
        /// The core instance of Shaim. Needed to create conversations.
        /// </summary>
        private ICore shaimCore;

        /// <summary>
        /// The main IM window instance.
        /// </summary>
        private MessageWindow mainMessageWindow = null;

        /// <summary>
        /// Indicates whether the settings are currently being saved from here.
        /// </summary>
        private bool savingOwnSettings;

        /// <summary>
        /// The top position of the message window.
        /// </summary>
        public static double WindowTop = double.NaN;

        /// <summary>
        /// The left position of the message window.
        /// </summary>
        public static double WindowLeft = double.NaN;

        /// <summary>
        /// The width of the message window.
        /// </summary>
        public static double WindowWidth = 450d;

        /// <summary>
        /// The height of the message window.
        /// </summary>
        public static double WindowHeight = 325d;

        /// <summary>
        /// Colour strings are "#RRGGBB" values placed into COLORFORMATTER and SYSTEMFORMATTER.
        /// ReadPreferences overwrites them from the window resources.
        /// </summary>
        internal static string OutgoingNameColor = "#204a87";

        internal static string SystemMessageColor = "#000000";

        /// <summary>
        /// The literal "No timestamps" means timestamps are off. Any other value is used as a
        /// DateTime format string.
        /// </summary>
        internal static string TimeStampFormat = "No timestamps";

        /// <summary>
        /// This is derived from TimeStampFormat in ReadPreferences and is never read from settings
        /// directly.
        /// </summary>
        internal static bool UseTimestamps;

        private string incomingNameColor = "#CC0044";

        private bool flashMessageWindow = true;

        /// <summary>
        /// {0} is a "#RRGGBB" colour and {1} is the text. Callers HTML-encode names before passing
        /// them in.
        /// </summary>
        public const string COLORFORMATTER = "<font color=\"{0}\">{1}</font>";
        public const string SYSTEMFORMATTER = "<b><font color=\"{0}\">{1}</font></b>";
        /// <summary>
        /// This settings category is used both for loading and saving, and for filtering
        /// PreferencesUpdated notifications.
        /// </summary>
        private const string MMSETTINGS = "Conversations";

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageManager"/> class.
        /// </summary>
        public MessageManager()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageManager"/> class with a specific plugin core instance.
        /// </summary>
        /// <param name="core">The plugin core instance.</param>
        public MessageManager(ICore core)
        {
            this.InitializeComponent();
            this.shaimCore = core;

            // No message window exists yet, so the per-tab parts do nothing here. Only geometry,
            // timestamp, flash and colour values take effect.
            this.ReadPreferences(MMSETTINGS);
            this.shaimCore.PreferencesUpdated += this.Core_PreferencesUpdated;
        }

        /// <summary>
        /// This does nothing until a message window exists. A new window reads its tab position
        /// itself when it is created.
        /// </summary>
        private void ReadTabPosition()
        {
            if (null != this.mainMessageWindow)
            {
                this.mainMessageWindow.SetTabPosition();
            }
        }

        /// <summary>
        /// The setting is pushed to every open tab, and only tabs that differ are changed. New tabs
        /// read the same key in GetConversation. The default is false.
        /// </summary>
        private void ReadSpellCheck()
        {
            bool value = this.shaimCore.LoadSetting(MMSETTINGS, "SpellCheck", false);
            if (null != this.mainMessageWindow && null != this.mainMessageWindow.GetTabControl())
            {
                foreach (TabItemEx t in this.mainMessageWindow.GetTabControl().Items)
                {
                    if (t.UserInput.IsSpellCheckEnabled != value)
                    {
                        t.UserInput.IsSpellCheckEnabled = value;
                    }
                }
            }
        }

        /// <summary>
        /// The setting is pushed to every open tab. New tabs read the same key in GetConversation.
        /// The default is true.
        /// </summary>
        private void ReadFormattingToolbar()
        {
            bool value = this.shaimCore.LoadSetting(MMSETTINGS, "ShowFormattingToolbar", true);
            if (null != this.mainMessageWindow && null != this.mainMessageWindow.GetTabControl())
            {
                foreach (TabItemEx t in this.mainMessageWindow.GetTabControl().Items)
                {
                    if (t.UserInput.ShowFormattingToolbar != value)
                    {
                        t.UserInput.ShowFormattingToolbar = value;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the config file for appropriate settings.
        /// </summary>
        /// <param name="category">
        /// The category of setting that has changed. To avoid feedback loops, this is validated against a
        /// boolean that detects if the last save operation originated here.
        /// </param>
        public void ReadPreferences(string category)
        {
            // Saves made by SavePreferences set savingOwnSettings, so any re-read they trigger is
            // skipped. Other categories are ignored.
            if (category == MMSETTINGS && !this.savingOwnSettings)
            {
                this.ReadTabPosition();
                this.ReadSpellCheck();
                this.ReadFormattingToolbar();

                // The value is stored as "left,top" in the invariant culture. Its '.' decimal
                // separator never clashes with the comma. On first run the default is "NaN,NaN",
                // which parses back to NaN and leaves placement to WPF.
                string xy = this.shaimCore.LoadSetting(MMSETTINGS, "WindowXY", WindowLeft.ToString(CultureInfo.InvariantCulture) + "," + WindowTop.ToString(CultureInfo.InvariantCulture));
                string[] xys = xy.Split(new char[] { ',' });
                // A part that fails to parse sets the field to 0. The stored value must contain a
                // comma, otherwise indexing [1] throws.
                double.TryParse(xys[0], NumberStyles.Float, CultureInfo.InvariantCulture, out WindowLeft);
                double.TryParse(xys[1], NumberStyles.Float, CultureInfo.InvariantCulture, out WindowTop);

                // The value is stored as "width,height". With the initial fields the default is
                // "450,325".
                string wh = this.shaimCore.LoadSetting(MMSETTINGS, "WindowWH", WindowWidth.ToString(CultureInfo.InvariantCulture) + "," + WindowHeight.ToString(CultureInfo.InvariantCulture));
                string[] whs = wh.Split(new char[] { ',' });
                double.TryParse(whs[0], NumberStyles.Float, CultureInfo.InvariantCulture, out WindowWidth);
                double.TryParse(whs[1], NumberStyles.Float, CultureInfo.InvariantCulture, out WindowHeight);

                TimeStampFormat = this.shaimCore.LoadSetting(MMSETTINGS, "TimeStampFormat", "No timestamps");
                UseTimestamps = TimeStampFormat != "No timestamps";

                // The current value is passed as the default, so a missing key keeps whatever was
                // loaded before.
                flashMessageWindow = this.shaimCore.LoadSetting(MMSETTINGS, "FlashMessageWindow", flashMessageWindow);

                // FindResource throws when the key is missing. A resource that is not a
                // SolidColorBrush leaves the previous colour in place.
                Object o = this.FindResource("IncomingNameColor");
                SolidColorBrush scb = o as SolidColorBrush;
                if (scb != null)
                {
                    // Brush.ToString yields "#AARRGGBB", and Substring(3) drops "#AA". For example
                    // "#FFCC0044" becomes "#CC0044", so alpha is discarded.
                    this.incomingNameColor = "#" + scb.ToString().Substring(3);
                }

                o = this.FindResource("OutgoingNameColor");
                scb = o as SolidColorBrush;
                if (scb != null)
                {
                    OutgoingNameColor = "#" + scb.ToString().Substring(3);
                }

                o = this.FindResource("SystemMessageColor");
                scb = o as SolidColorBrush;
                if (scb != null)
                {
                    SystemMessageColor = "#" + scb.ToString().Substring(3);
                }
            }
        }

        /// <summary>
        /// Every category arrives here. ReadPreferences decides whether it applies.
        /// </summary>
        public void Core_PreferencesUpdated(object sender, PreferencesUpdatedEventArgs e)
        {
            this.ReadPreferences(e.Category);
        }

        /// <summary>
        /// Saves the preferences.
        /// </summary>
        private void SavePreferences()
        {
            // The flag is held for the duration of both saves. Any PreferencesUpdated raised
            // during them is then ignored by ReadPreferences.
            this.savingOwnSettings = true;
            this.shaimCore.SaveSetting(MMSETTINGS, "WindowXY", WindowLeft.ToString(CultureInfo.InvariantCulture) + "," + WindowTop.ToString(CultureInfo.InvariantCulture));
            this.shaimCore.SaveSetting(MMSETTINGS, "WindowWH", WindowWidth.ToString(CultureInfo.InvariantCulture) + "," + WindowHeight.ToString(CultureInfo.InvariantCulture));
            this.savingOwnSettings = false;
        }

        /// <summary>
        /// When a message event occurs, search for the topic and
        /// then send the message to the appropriate destination.
        /// </summary>
        /// <param name="evnt">
        /// An encapsulator object with all the parameters about the message event.
        /// </param>
        /// <remarks><para>
        /// This is done by obtaining the message type and then extracting
        /// the relevant parameters for IM messages.
        /// </para></remarks>
        public void MessageReceived(ShaimMessageReceivedEvent evnt)
        {
            MetaContact from = evnt.Contact.Parent;
            // Offline messages never create a conversation tab.
            bool create = (evnt.Flags & MessageFlags.Offline) == 0;

            TabItemEx tix = this.FindConversation(from, create, false);
            // An offline message for a contact with no open tab is dropped, as is any message when
            // no message window exists and creation is off.
            if (tix == null)
            {
                return;
            }

            if ((evnt.Flags & MessageFlags.TypingNotificationOnly) != 0)
            {
                // A typing-only event passes its message through unchanged, with an empty body.
                tix.MessageReceived(evnt.Message, "");
            }
            else
            {
                // The name is encoded before it is wrapped in font markup, so characters in a
                // display name cannot form tags.
                string fromName = WebUtility.HtmlEncode(from.DisplayName);
                string ts = "";
                if (UseTimestamps)
                {
                    // The timestamp carries a trailing space and is encoded in case the format
                    // emits markup characters.
                    ts = WebUtility.HtmlEncode(evnt.Timestamp.ToString(TimeStampFormat) + " ");
                    fromName = ts + fromName;
                }

                if ((evnt.Flags & MessageFlags.Away) != 0)
                {
                    // The suffix is appended after encoding and is a fixed literal.
                    fromName = fromName + " (away)";
                }

                // The formatted message is not encoded here. Whatever FormatMessage returns is
                // inserted as is.
                string msgOut = this.shaimCore.Services.FormatMessage(evnt.Message);

                if ((evnt.Flags & MessageFlags.System) != 0)
                {
                    // System messages show no sender name. The timestamp is prefixed to the body
                    // instead.
                    tix.MessageReceived(string.Format(SYSTEMFORMATTER, SystemMessageColor, ts + msgOut), "");
                }
                else
                {
                    string formPre = string.Format(COLORFORMATTER, this.incomingNameColor, fromName) + ":  ";
                    tix.MessageReceived(formPre, msgOut);
                }
            }

            // Offline messages neither mark the tab unread nor flash the window.
            if ((evnt.Flags & MessageFlags.Offline) == 0)
            {
                tix.IsMessageUnread = true;

                if (flashMessageWindow)
                    renvevio.shaim.DefaultUI.NativeMethods.StartFlash(tix.ParentWindow.Handle);
            }
        }

        /// <summary>
        /// When a chat room message event occurs, search for the topic
        /// and then send the message to the appropriate destination.
        /// </summary>
        /// <param name="evnt">
        /// An encapsulator object with all the parameters about the message event.
        /// </param>
        /// <remarks><para>
        /// This is done by obtaining the message type and then extracting
        /// the relevant parameters for chat messages.
        /// </para></remarks>
        public void ChatMessageReceived(ShaimMessageReceivedEvent evnt)
        {
            // Chat names are encoded before being wrapped in markup, as in MessageReceived.
            string fromName = WebUtility.HtmlEncode(evnt.Contact.Parent.DisplayName);
            string pre;
            if (UseTimestamps)
            {
                pre = WebUtility.HtmlEncode(evnt.Timestamp.ToString(TimeStampFormat));
                fromName = pre + " " + fromName;
            }

            fromName = string.Format(COLORFORMATTER, this.incomingNameColor, fromName) + ":  ";

            // Creation is always requested here, so a tab is returned even when no window was
            // open.
            TabItemEx tix = this.FindConversation(evnt.ChatRoom, true, false);
            tix.MessageReceived(fromName, this.shaimCore.Services.FormatMessage(evnt.Message));
            tix.IsMessageUnread = true;

            if (flashMessageWindow)
                renvevio.shaim.DefaultUI.NativeMethods.StartFlash(tix.ParentWindow.Handle);
        }

        /// <summary>
        /// When a typing message event occurs, find the conversation
        /// and then trigger the typing notification.
        /// </summary>
        /// <param name="contact">The contact sending the message.</param>
        /// <param name="notification">The typing state of the contact.</param>
        public void TypingNotificationReceived(ShaimContact contact, ShaimTypingNotification notification)
        {
            MetaContact from = contact.Parent;
            // Creation is off, so typing notifications for conversations without a tab are
            // ignored.
            TabItemEx tix = this.FindConversation(from, false, false);
            if (tix != null)
            {
                // Any state other than Active clears the typing indicator.
                tix.IsTyping = notification == ShaimTypingNotification.Active;
            }
        }

        /// <summary>
        /// Find the conversation for a contact and return its
        /// user input control.
        /// </summary>
        /// <param name="contact">The contact to search for.</param>
        /// <returns>the user input control.</returns>
        public IShaimInputControl FindMetaContactInput(MetaContact contact)
        {
            TabItemEx tix = this.FindConversation(contact, false, false);
            if (tix == null)
            {
                return null;
            }
            else
            {
                return tix.UserInput;
            }
        }

        /// <summary>
        /// Determines whether a conversation has focus.
        /// </summary>
        /// <param name="contact">
        /// The conversation to check.
        /// </param>
        /// <returns>
        /// Returns true if the conversation has focus.
        /// </returns>
        public bool IsConversationFocused(MetaContact contact)
        {
            // This is true when the window is focused and the contact has any tab, whether or not
            // that tab is selected.
            bool focus = false;

            if (null != this.mainMessageWindow && this.mainMessageWindow.IsFocused && null != this.FindConversation(contact, false, false))
            {
                focus = true;
            }

            return focus;
        }

        /// <summary>
        /// Locate a message window tab for a conversation.
        /// </summary>
        /// <param name="contact">
        /// The conversation to locate.
        /// </param>
        /// <param name="create">
        /// Whether or not to create the conversation if it doesn't exist.
        /// </param>
        /// <param name="bringtofront">
        /// Whether or not to select the conversation tab.
        /// </param>
        /// <returns>
        /// Returns an appropriate IM tab.
        /// </returns>
        private TabItemEx FindConversation(MetaContact contact, bool create, bool bringtofront)
        {
            // The message window is created lazily, only when a caller allows creation.
            if (null == this.mainMessageWindow)
            {
                if (!create)
                {
                    return null;
                }

                this.mainMessageWindow = new MessageWindow(this.shaimCore);
                // The Closing hook resets mainMessageWindow, so the next message builds a fresh
                // window.
                this.mainMessageWindow.Closing += this.MessageWindow_Closing;

                TabControl tc = new TabControl();
                tc.Margin = new Thickness(2, 2, 2, 2);
                tc.SelectionChanged += this.mainMessageWindow.TabControlSelectionChanged;
                tc.Loaded += this.tc_Loaded;
                // The TabControl must be in MessageContainer before SetTabPosition runs, because
                // GetTabControl finds it by scanning those children.
                this.mainMessageWindow.MessageContainer.Children.Add(tc);
                this.mainMessageWindow.SetTabPosition();
            }

            return this.mainMessageWindow.GetConversation(contact, create, bringtofront);
        }

        /// <summary>
        /// Called when the message window is closing.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void MessageWindow_Closing(object sender, CancelEventArgs e)
        {
            // The field is cleared first so later calls create a new window. The save then writes
            // the geometry that MessageWindow copied into the static fields.
            this.mainMessageWindow = null;
            this.SavePreferences();
        }

        /// <summary>
        /// Called by tc Loaded event after a window is loaded.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        public void tc_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs on Loaded, after the template is applied. The template must contain a
            // TabPanel named "HeaderPanel" for the wheel handler to attach.
            TabControl tc = this.mainMessageWindow.GetTabControl();
            ControlTemplate template = tc.Template;
            System.Windows.Controls.Primitives.TabPanel tp = (System.Windows.Controls.Primitives.TabPanel)
                template.FindName("HeaderPanel", tc);

            tp.MouseWheel += this.mainMessageWindow.TabPanel_MouseWheel;
        }

        /// <summary>
        /// Show the window. Message Manager requires no special window
        /// treatment, so this method is empty.
        /// </summary>
        public void ShowElement()
        {
        }

        /// <summary>
        /// Hide the window. Message Manager requires no special window
        /// treatment, so this method is empty.
        /// </summary>
        public void HideElement()
        {
        }

        /// <summary>
        /// Find and bring a conversation window to the foreground.
        /// </summary>
        /// <param name="contact">The contact whose conversation window to select.</param>
        /// <remarks><para>
        /// This method is thread safe and can be called from any thread.
        /// </para></remarks>
        public void ShowConversation(MetaContact contact)
        {
            // The work is queued on the window's dispatcher. BeginInvoke returns before the tab is
            // shown.
            AnonInvoker ai = delegate
            {
                TabItemEx tix = this.FindConversation(contact, true, true);
                // A minimized window is restored before Activate so the activated window is
                // visible.
                if (tix.ParentWindow.WindowState == WindowState.Minimized)
                {
                    tix.ParentWindow.WindowState = WindowState.Normal;
                }

                tix.ParentWindow.Activate();
                tix.ParentWindow.Focus();
                tix.ParentWindow.SetTabFocus();
            };

            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, ai);
        }
    }
}
