/*
 * A chat tab for one MetaContact or ChatRoom inside a MessageWindow. It sends the editor's HTML as
 * a ShaimMessageSentEvent through the core, appends outgoing and incoming HTML to
 * ConversationDisplay, and sends a single dropped file as a file transfer. Messages, typing
 * notifications and file sends all pick their target through GetDestinationContact. Typing state
 * moves between Typing, Holding and Finished, driven by keystrokes, a two-second timer, sending,
 * and the parent window closing. Setting Contact moves the event wiring from the old contact to
 * the new one, and the core's sign-out, connection-failure and signed-in changes refresh the title
 * and enable or disable input.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.ComponentModel;
using System;
using System.Threading;
using System.Windows.Threading;
using renvevio.shaim;
using renvevio.shaim.Utils;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Documents;

using DefaultUI.Controls;

using System.Windows.Markup;

namespace DefaultUI
{
    using AnonInvoker = renvevio.shaim.Utils.AnonInvoker;
    using System.IO;
    using renvevio.shaim.DefaultUI;

    internal partial class TabItemEx : TabItem, IDisposable
    {
        #region DependencyProperty Registration
        /// <summary>
        /// The CLR wrappers below also recolor DisplayName, which a direct SetValue would skip.
        /// </summary>
        public static readonly DependencyProperty IsTypingProperty =
            DependencyProperty.Register("IsTyping", typeof(bool), typeof(TabItemEx));
        public static readonly DependencyProperty IsMessageUnreadProperty =
            DependencyProperty.Register("IsMessageUnread", typeof(bool), typeof(TabItemEx));
        #endregion

        /// <summary>
        /// Title formats: an online contact named Contact1 shows as Contact1, and an Offline or
        /// Invisible one shows as (Contact1).
        /// </summary>
        private const string ONLINEFORMAT = "{0}";
        private const string OFFLINEFORMAT = "({0})";

        /// <summary>
        /// True while UserInput_SendMessage runs, so the TextChanged raised by clearing the editor
        /// does not send Typing.
        /// </summary>
        private bool sendingMessage = false;
        private MessageWindow parentWindow = null;
        private MetaContact metaContact = null;

        private ICore shaimCore;

        /// <summary>
        /// Sends a single existing file through the first suitable contact whose protocol
        /// implements IFileTransferPlugin, then shows a FileTransferStatus window for it. If there
        /// is no such contact, a system line is written to the conversation instead.
        /// </summary>
        private void ehPreviewDrop(object sender, DragEventArgs args)
        {
            args.Handled = true;

            string filename = SingleFile(args);
            if (filename == null)
                return;

            ShaimContact destination = GetDestinationContact(typeof(IFileTransferPlugin));
            if (destination == null)
            {
                ConversationDisplay.AppendHTML(String.Format(MessageManager.SYSTEMFORMATTER,
                    MessageManager.SystemMessageColor, "Couldn't find an appropriate contact to send this file to"), "");
                return;
            }

            ShaimFileTransfer transfer = ((destination.Protocol) as IFileTransferPlugin).SendFile(destination, filename, filename);
            new FileTransferStatus(transfer, false, shaimCore).Show();
        }

        /// <summary>
        /// Drag feedback follows the same rule as the drop: Copy for exactly one existing file, and
        /// None for several files, a folder or other data.
        /// </summary>
        private void ehPreviewDragOver(object sender, DragEventArgs args)
        {
            if (SingleFile(args) != null)
                args.Effects = DragDropEffects.Copy;
            else
                args.Effects = DragDropEffects.None;

            args.Handled = true;
        }

        /// <summary>
        /// Returns the path only when the drag carries exactly one item that exists as a file;
        /// File.Exists is false for directories. Otherwise it returns null.
        /// </summary>
        private string SingleFile(DragEventArgs args)
        {
            if (args.Data.GetDataPresent(DataFormats.FileDrop, true))
            {
                string[] files = args.Data.GetData(DataFormats.FileDrop, true) as string[];
                if (files.Length == 1 && File.Exists(files[0]))
                    return files[0];
            }
            return null;
        }

        /// <summary>
        /// Last typing state that was sent. It starts as Finished, so the first keystroke sends
        /// Typing.
        /// </summary>
        private ShaimTypingNotification notification = ShaimTypingNotification.Finished;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread.
        /// </summary>
        private System.Timers.Timer typingNotificationTimer = new System.Timers.Timer();
        private string currentNameFormat = OFFLINEFORMAT;

        /// <summary>
        /// The core must be non-null. The constructor subscribes to sign-out, connection failure
        /// and SignedInChanged right away, and the contact is attached later through the Contact
        /// property.
        /// </summary>
        public TabItemEx(ICore core)
        {
            // Required to initialize variables
            InitializeComponent();

            shaimCore = core;
            // metaContact is still null here. Only VerifyParent sets DataContext again.
            DataContext = metaContact;

            // Two seconds without a keystroke while in Typing leads to Holding.
            typingNotificationTimer.Interval = 2000;
            typingNotificationTimer.Elapsed += new ElapsedEventHandler(typingNotificationTimer_Reset);

            // for SignOut/ConnectionFailed events, update the UI to reflect that it's not possible to communicate any more
            shaimCore.RegisterHandler(DefaultUISet.Ref, (ShaimSignOutEvent.Handler)shaimCore_SignOut);
            shaimCore.RegisterHandler(DefaultUISet.Ref, (ShaimConnectionFailedEvent.Handler)shaimCore_ConnectionFailed);

            shaimCore.SignedInChanged += new System.EventHandler(shaimCore_SignedInChanged);
        }

        /// <summary>
        /// Chat rooms are set on the event directly, while single contacts get a destination chosen
        /// with offline contacts allowed. The message is formatted and echoed locally only if
        /// RaiseShaimEvent returns without throwing. Any failure becomes a system line, and in
        /// every case the editor is cleared, Finished is sent and focus returns to the editor.
        /// </summary>
        private void UserInput_SendMessage()
        {
            // Returning here leaves the editor text in place, because the clearing happens only in
            // the finally block below.
            if (!shaimCore.IsSignedIn)
                return;

            string text = UserInput.HtmlText;

            if (String.IsNullOrEmpty(text))
                return;
            
            try
            {
                sendingMessage = true; // don't send typing notifications while a message is being sent
                
                // prepare the shaim event
                ShaimMessageSentEvent evnt = new ShaimMessageSentEvent();
                if (metaContact is ChatRoom)
                    evnt.ChatRoom = metaContact as ChatRoom;
                else
                {
                    // Because offline contacts are allowed, this fails only when the core is
                    // signed out or no contact has a protocol plugin. That null is turned into
                    // ShaimNotLoggedInException with no contact.
                    evnt.Contact = GetDestinationContact(true);
                    if (evnt.Contact == null)
                        throw new ShaimNotLoggedInException(evnt.Contact);
                }
                evnt.Message = text;
                    
                
                // raise the shaim event
                shaimCore.RaiseShaimEvent(evnt);

                // if everything worked, then display the message in this chat window
                string message = shaimCore.Services.FormatMessage(evnt.Message);

                // With timestamps on, the sender becomes the formatted Timestamp, a space and then
                // the account name. It is then colored by COLORFORMATTER and followed by a colon
                // and two spaces.
                string sender = shaimCore.ActiveAccount.Name;
                // Check if the timestamp should be appended
                if (MessageManager.UseTimestamps)
                {
                    string timestamp = evnt.Timestamp.ToString(MessageManager.TimeStampFormat);
                    sender = timestamp + " " + sender;
                }

                string intro = String.Format(MessageManager.COLORFORMATTER,
                                    MessageManager.OutgoingNameColor, sender) + ":  ";
                ConversationDisplay.AppendHTML(intro + message, "");
            }
            catch (ShaimNotLoggedInException ex)
            {
                string message = "";
                // The contact's parent display name is HTML-encoded before it goes into the
                // conversation HTML.
                if (ex.Contact != null)
                    message = String.Format(MessageManager.SYSTEMFORMATTER,
                        MessageManager.SystemMessageColor, System.Net.WebUtility.HtmlEncode(ex.Contact.Parent.DisplayName + " is offline"));
                else
                    message = String.Format(MessageManager.SYSTEMFORMATTER,
                        MessageManager.SystemMessageColor, "Couldn't find an appropriate contact to send this message");

                ConversationDisplay.AppendHTML(message, "");
            }
            catch (Exception ex)
            {
                // The exception text is HTML-encoded so it shows as text, not markup.
                string message = String.Format(MessageManager.SYSTEMFORMATTER,
                    MessageManager.SystemMessageColor, System.Net.WebUtility.HtmlEncode(ex.Message));
                ConversationDisplay.AppendHTML(message, "");
            }
            finally // after the message is sent (regardless of success), initialize the conversation for a new message
            {
                UserInput.Clear();

                // Finished is sent even after a failed send.
                notification = ShaimTypingNotification.Finished;
                SendTypingNotification(notification);

                UserInput.Editor.Focus();
                sendingMessage = false;
            }
        }

        /// <summary>
        /// The formatted sender prefix and the message body are passed unchanged as the two
        /// AppendHTML arguments.
        /// </summary>
        public void MessageReceived(string intro, string message)
        {   
            ConversationDisplay.AppendHTML(intro, message);
        }

        #region Typing Notification Management
        // when the user starts typing, they call Changed() here
        private void UserInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // if we're receiving a message, clear the unread message status
            IsMessageUnread = false;


            // Stop then Start restarts the full two-second countdown on each keystroke.
            typingNotificationTimer.Stop();
            typingNotificationTimer.Start();

            // Typing is sent only when entering that state, not on every keystroke.
            if (!sendingMessage && notification != ShaimTypingNotification.Typing)
            {
                notification = ShaimTypingNotification.Typing;
                SendTypingNotification(notification);
            }
        }

        /// <summary>
        /// Does the lookup and the protocol call on a thread-pool thread rather than the UI thread.
        /// It needs an ITypingNotificationPlugin contact that passes the online test in
        /// GetDestinationContact. Errors from the plugin are ignored.
        /// </summary>
        private void SendTypingNotification(ShaimTypingNotification message)
        {
            ThreadPool.QueueUserWorkItem((o) =>
                {
                    ShaimContact destination;
                    if ((destination = GetDestinationContact(typeof(ITypingNotificationPlugin) )) != null)
                    {        
                        try { (destination.Protocol as ITypingNotificationPlugin).SendTypingNotification(destination, message); }
                        catch {}
                    }
                }
            );
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseConversation();
        }

        /* The following typing notification scheme has been implemented:
                    - The user starts typing, and sends a "typing" notification to the destination to which they are typing
                        - Each time the user types a letter, the timer is restarted
                    - When a message is sent, a "finished" notification is sent
                    - If the timer runs out while the user is still typing, a "holding" notification is sent
        */
        private void typingNotificationTimer_Reset(object sender, ElapsedEventArgs e)
        {
            if (Contact is ChatRoom) return;

            // Only Typing becomes Holding. The timer stops, and the next keystroke restarts it and
            // sends Typing again because the state is no longer Typing.
            if (notification == ShaimTypingNotification.Typing)
            {
                notification = ShaimTypingNotification.Holding;
                SendTypingNotification(notification);
                typingNotificationTimer.Stop();
            }
        }
        #endregion

        /// <summary>
        /// Queued on the tab's Dispatcher because it touches controls. For this tab's room, a
        /// contact Guest leaving Room1 gives "** Guest has left Room1" before encoding, and the
        /// member list is refreshed.
        /// </summary>
        private void UserJoinedLeftChat(ShaimContactJoinedLeftChatEvent evnt)
        {
            AnonInvoker anon = delegate()
            {
                if (evnt.ChatRoom == Contact)
                {
                    string message = String.Format(MessageManager.SYSTEMFORMATTER,
                        MessageManager.SystemMessageColor,
                        System.Net.WebUtility.HtmlEncode(String.Format("** {0} has {2} {1}", evnt.Contact.DisplayName, metaContact.DisplayName.ToString(),
                            evnt.HasLeftRoom ? "left" : "joined")));
                    MessageReceived(message, "");
                    ChatRoomMembers.Items.Refresh();
                }
            };
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, anon);
        }

        /// <summary>
        /// For an unfinished one-to-one conversation, Finished is recorded and then sent
        /// synchronously on the closing thread rather than through the thread pool. Errors are
        /// ignored.
        /// </summary>
        private void _parent_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (Contact is ChatRoom || notification == ShaimTypingNotification.Finished) return;

            ShaimContact destination = null;
            notification = ShaimTypingNotification.Finished;
            if ((destination = GetDestinationContact(typeof(ITypingNotificationPlugin) )) != null)
            {
                try { (destination.Protocol as ITypingNotificationPlugin).SendTypingNotification(destination, notification); }
                catch { }
            }
        }

        /// <summary>
        /// Assigning the same instance does nothing. A different contact has its predecessor's
        /// handlers detached before UpdateConversation wires the new one. DataContext is not
        /// changed here.
        /// </summary>
        public MetaContact Contact
        {
            get { return metaContact; }
            set
            {
                if (metaContact != value)
                {
                    DisconnectEventHandlers(metaContact);
                    metaContact = value;
                    UpdateConversation(metaContact);
                }
            }
        }

        /// <summary>
        /// Moves the Closing subscription to the new window, so only the current parent's closing
        /// sends Finished.
        /// </summary>
        public MessageWindow ParentWindow
        {
            get { return parentWindow; }
            set { if (parentWindow != value) 
                {
                    if (parentWindow != null)
                        parentWindow.Closing -= _parent_Closing;
                    parentWindow = value;
                    parentWindow.Closing += _parent_Closing;
                } 
            }
        }

        /// <summary>
        /// Typing and unread are exclusive: setting either clears the other first. Each one picks
        /// the title brush from the TypingTabTextColor, NewMessageTabTextColor or
        /// NormalTabTextColor resource.
        /// </summary>
        public bool IsTyping
        {
            get { return (bool)GetValue(IsTypingProperty); }
            set {
                    if (value != IsTyping)
                    {
                        if (IsMessageUnread)
                            IsMessageUnread = false;
                        
                        if (value)
                            DisplayName.Foreground = FindResource("TypingTabTextColor") as Brush;
                        else
                            DisplayName.Foreground = FindResource("NormalTabTextColor") as Brush;

                        SetValue(IsTypingProperty, value);
                    }
            }
        }

        public bool IsMessageUnread
        {
            get { return (bool)GetValue(IsMessageUnreadProperty); }
            set {
                    if (value != IsMessageUnread)
                    {
                        if (IsTyping)
                            IsTyping = false;
                      
                        // For example, a message that arrives in the selected tab of the active
                        // window leaves the title in the normal colour.
                        if (value == true && parentWindow.IsActive && IsSelected)
                            value = false; // never set unread if we would flag it and then immediately unflag it

                        if (value)
                            DisplayName.Foreground = FindResource("NewMessageTabTextColor") as Brush;
                        else
                            DisplayName.Foreground = FindResource("NormalTabTextColor") as Brush;

                        SetValue(IsMessageUnreadProperty, value);
                    }
            }
        }


        #region Metacontact/Metacontact Events/Event Handlers

        /// <summary>
        /// For a room this removes the core's join/leave handler. Otherwise it removes the
        /// contact's PropertyChanged handler and the editor's TextChanged handler. A null contact
        /// is ignored.
        /// </summary>
        private void DisconnectEventHandlers(MetaContact metacontact)
        {
            if (metacontact != null)
            {
                if (metacontact is ChatRoom)
                    shaimCore.UnregisterHandler( (ShaimContactJoinedLeftChatEvent.Handler)UserJoinedLeftChat);
                else
                {
                    metacontact.PropertyChanged -= _contact_PropertyChanged;
                    UserInput.Editor.TextChanged -= UserInput_TextChanged;
                }
            }
        }
        /// <summary>
        /// Rooms show the member list unless SuppressRoomList is set, disable the typing timer and
        /// register for join/leave events. Single contacts hide the list and hook typing detection.
        /// Both subscribe to PropertyChanged and run the handler once, so the title matches the
        /// current status right away.
        /// </summary>
        private void UpdateConversation(MetaContact metacontact)
        {
            if (metaContact != null)
            {
                if (metacontact is ChatRoom)
                {
                    Visibility visibility = (metacontact as ChatRoom).SuppressRoomList ? Visibility.Collapsed : Visibility.Visible;
                    ChatRoomListSplitter.Visibility = visibility;
                    ChatRoomMembers.Visibility = visibility;
                    ChatRoomMembers.ItemsSource = metacontact.Contacts;
                    
                    typingNotificationTimer.Enabled = false;

                    shaimCore.RegisterHandler(DefaultUISet.Ref, (ShaimContactJoinedLeftChatEvent.Handler)UserJoinedLeftChat);
                }
                else
                {
                    ChatRoomListSplitter.Visibility = Visibility.Collapsed;
                    ChatRoomMembers.Visibility = Visibility.Collapsed;
                    UserInput.Editor.TextChanged += UserInput_TextChanged;
                }

                metacontact.PropertyChanged += _contact_PropertyChanged;
                _contact_PropertyChanged(metacontact, null);
            }
        }

        /// <summary>
        /// Queued on the application Dispatcher. The sender is read as a MetaContact, so callers
        /// pass the contact. When the parent group's name has length zero and the contact has
        /// contacts, the first one is marked Online in the contact list before the title format is
        /// chosen.
        /// </summary>
        private void _contact_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            AnonInvoker anon = delegate()
            {
                MetaContact meta = (sender as MetaContact);

                if (meta.Parent != null && meta.Parent.DisplayName.Length == 0 && meta.Contacts.Count > 0)
                    shaimCore.ContactList.UpdateContactStatus(meta.Contacts[0], ContactStatus.Online);

                currentNameFormat = meta.Status == ContactStatus.Offline || meta.Status == ContactStatus.Invisible ? OFFLINEFORMAT : ONLINEFORMAT;

                DisplayName.Text = String.Format(currentNameFormat, meta.DisplayName);
            };

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, anon);
        }
        #endregion




        #region UI Event Handlers
        /// <summary>
        /// Middle-click closes the conversation, but only while the pointer's Y within this tab is
        /// less than its ActualHeight.
        /// </summary>
        private void TabItemEx_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle && Mouse.GetPosition(this).Y < this.ActualHeight)
            {
                CloseConversation();
            }
        }
        #endregion




        #region Utility Methods

        /// <summary>
        /// These overloads default to IProtocolPlugin and to offlineokay false.
        /// </summary>
        private ShaimContact GetDestinationContact()
        {
            return GetDestinationContact(typeof(IProtocolPlugin));
        }
        private ShaimContact GetDestinationContact(bool offlineokay)
        {
            return GetDestinationContact(typeof(IProtocolPlugin), offlineokay);
        }
        private ShaimContact GetDestinationContact(Type iface)
        {
            return GetDestinationContact(iface, false);
        }
        /// <summary>
        /// Find the proper target <see cref="ShaimContact"/> in an internal <see cref="MetaContact"/> that matches <paramref name="iface"/>.
        /// </summary>
        /// <param name="iface">An interface type that the target contact's protocol object should implement</param>
        /// <param name="offlineokay">Whether to allow the method to return a REALLY OFFLINE contact or not</param>
        /// <returns>A contact from the internal <see cref="MetaContact"/> that matches <paramref name="iface"/>, or null if no match was found</returns>
        private ShaimContact GetDestinationContact(Type iface, bool offlineokay)
        {
            // if the engine is gonzo, any contact is invalid
            if (!shaimCore.IsSignedIn)
            {
                // When the core is signed out, the lookup stops here without reading metaContact.
                shaimCore.LogMessage(DefaultUISet.Ref, ShaimLogLevel.Debug, "GetDestinationContact: shaim core offline");
                return null;
            }
            
            /* Here's the deal.  We might be getting bogus/empty MetaContacts if we're switching
             * accounts.  So we check for being empty, and look for an updated MetaContact in the
             * ContactList.  If we find one, we rewire the protocol/contact/metacontact objects and
             * also the UserInputArea to the new metacontact information.
             */
            if (metaContact.Contacts.Count == 0)
                VerifyParent();

            // with the contact list refreshed, now get our destination contact
            foreach (ShaimContact iter in metaContact.Contacts)
                if (iface.IsInstanceOfType(iter.Protocol) &&
                    (offlineokay || iter.Status != ContactStatus.Offline || iter.Group.DisplayName == ""))
                    return iter;

            // If we still didn't find the contact in our preferred list ...
                shaimCore.LogMessage(DefaultUISet.Ref, ShaimLogLevel.Debug, "GetDestinationContact: Couldn't find contact with protocol type {0} in {1}, out of {2} contacts",
                     iface, metaContact, metaContact.Contacts.Count);
            // Reached when no contact passed the loop's test. A contact passes if, in list order,
            // its protocol is an instance of iface and it is online, or offlineokay is true, or
            // its group's display name is empty. For example, with contacts [offline X, online Y]
            // and offlineokay false, Y is returned.
            return null;
        }

        /// <summary>
        /// Finds a MetaContact with the same Guid in the group whose display name matches the
        /// current parent's. On a match it adopts that contact as metaContact and DataContext and
        /// rewires it through UpdateConversation, stopping at the first match. The work is queued
        /// on the tab's Dispatcher, so it completes after this method returns.
        /// </summary>
        public void VerifyParent()
        {
            AnonInvoker anon = delegate()
            {
                // first, make sure we have a valid parent
                if (metaContact.Parent != null)
                {
                    // is this metacontact stale because the account has logged off/etc, thus the whole contact list reset?
                    string parentName = metaContact.Parent.DisplayName;
                    string metaGuid = metaContact.Guid;
                    foreach (ContactGroup cgroup in shaimCore.ContactList.Groups)
                    {
                        if (cgroup.DisplayName == parentName)
                        {
                            foreach (MetaContact metacontact in cgroup.Contacts)
                            {
                                if (metacontact.Guid == metaGuid)
                                {
                                    metaContact = metacontact;
                                    DataContext = metaContact;
                                    UpdateConversation(metaContact);
                                    return;
                                }
                            }
                        }
                    }
                }
                else
                {
                    UpdateConversation(metaContact);
                }
            };
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, anon);
        }

        /// <summary>
        /// Detaches the contact handlers and the three core handlers, then has the parent window
        /// close this contact's conversation. SignedInChanged stays subscribed until Dispose.
        /// </summary>
        private void CloseConversation()
        {
            DisconnectEventHandlers(Contact);
            shaimCore.UnregisterHandler((ShaimContactJoinedLeftChatEvent.Handler)UserJoinedLeftChat);
            shaimCore.UnregisterHandler((ShaimSignOutEvent.Handler)shaimCore_SignOut);
            shaimCore.UnregisterHandler((ShaimConnectionFailedEvent.Handler)shaimCore_ConnectionFailed);

            ParentWindow.CloseConversation(Contact);
        }
        #endregion

        /// <summary>
        /// Reruns the title update for the current contact, so its status format is chosen again
        /// after sign-out.
        /// </summary>
        private void shaimCore_SignOut(ShaimSignOutEvent evnt)
        {
            // If we're signed out, our contact bindings are now gone, so don't show the contact as being online
            _contact_PropertyChanged(Contact, new PropertyChangedEventArgs(""));
        }

        private void shaimCore_ConnectionFailed(ShaimConnectionFailedEvent evnt)
        {
            // if we lost connection, our contact bindings are now gone, so don't show the contact as being online
            _contact_PropertyChanged(Contact, new PropertyChangedEventArgs(""));
        }

        /// <summary>
        /// Queued on the tab's Dispatcher so the editor is touched from its own thread.
        /// </summary>
        private void shaimCore_SignedInChanged(object sender, System.EventArgs e)
        {
            AnonInvoker anon = delegate()
            {
                UserInput.IsEnabled = shaimCore.IsSignedIn;
            };
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, anon);
        }


        #region IDisposable Members

        /// <summary>
        /// The editor is focused only when the Selected event came from this tab itself, not when
        /// it bubbled up from a nested element.
        /// </summary>
        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            IsMessageUnread = false;

            DisplayName.FontWeight = System.Windows.FontWeights.Bold;

            if (e.Source.GetType() == typeof(TabItemEx) )
                UserInput.Editor.Focus();
        }

        /// <summary>
        /// Only the bold weight is undone here; the typing and unread colours stay as they are.
        /// </summary>
        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
            DisplayName.FontWeight = System.Windows.FontWeights.Normal;
        }

        /// <summary>
        /// Removing with a new delegate works because delegates to the same method and target
        /// compare equal. Contact handlers are left to CloseConversation.
        /// </summary>
        public void Dispose()
        {
            if (shaimCore != null)
            {
                shaimCore.SignedInChanged -= new System.EventHandler(shaimCore_SignedInChanged);
                shaimCore.UnregisterHandler( (ShaimSignOutEvent.Handler)shaimCore_SignOut);
                shaimCore.UnregisterHandler( (ShaimConnectionFailedEvent.Handler) shaimCore_ConnectionFailed);
            }
        }

        #endregion
    }
}
