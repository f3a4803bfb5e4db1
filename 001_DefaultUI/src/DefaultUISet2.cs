using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

using renvevio.shaim;
using renvevio.shaim.Utils;

namespace DefaultUI {
	/// <summary>
	/// The incoming events the UI set shows, and the preferences its preference screen edits.
	/// </summary>
	public partial class DefaultUISet {
		private const string CONVERSATIONS = "Conversations";

		private double preferencesWindowX = 362.0;
		private double preferencesWindowY = 400.0;

		/// <summary>
		/// Registers the handlers of the incoming events that the UI set's windows show.  The core calls
		/// them on the protocols' threads; each hands its event to the UI thread.
		/// </summary>
		private void RegisterHandlers() {
			shaimCore.RegisterHandler(this, new ShaimMessageReceivedEvent.Handler(MessageReceived));
			shaimCore.RegisterHandler(this, new ShaimTypingNotificationReceivedEvent.Handler(TypingNotificationReceived));
			shaimCore.RegisterHandler(this, new ShaimFileTransferInvitationEvent.Handler(FileTransferInvitation));
			shaimCore.RegisterHandler(this, new ShaimChatRoomInvitationEvent.Handler(ChatRoomInvitation));
			shaimCore.RegisterHandler(this, new ShaimDirectConnectionInvitationEvent.Handler(DirectConnectionInvitation));
			shaimCore.RegisterHandler(this, new ShaimConnectionFailedEvent.Handler(ConnectionFailed));
			shaimCore.RegisterHandler(this, new ShaimProtocolErrorEvent.Handler(ProtocolError));
			shaimCore.RegisterHandler(this, new ShaimConnectionCompleteEvent.Handler(ConnectionComplete));
			shaimCore.RegisterHandler(this, new ShaimRequestDecisionEvent.Handler(RequestDecision));
		}

		private void OnUIThread(AnonInvoker action) {
			application.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
		}

		private void MessageReceived(ShaimMessageReceivedEvent evnt) {
			OnUIThread(() => {
				if(evnt.ChatRoom != null) {
					MessageManager.ChatMessageReceived(evnt);
				} else {
					MessageManager.MessageReceived(evnt);
				}
			});
		}

		private void TypingNotificationReceived(ShaimTypingNotificationReceivedEvent evnt) {
			OnUIThread(() => MessageManager.TypingNotificationReceived(evnt.Contact, evnt.Notification));
		}

		// The core files a handler under the exact type of its event, so each invitation has its own
		private void FileTransferInvitation(ShaimFileTransferInvitationEvent evnt) {
			OnUIThread(() => new IncomingInviteWindow(evnt).Show());
		}

		private void ChatRoomInvitation(ShaimChatRoomInvitationEvent evnt) {
			OnUIThread(() => new IncomingInviteWindow(evnt).Show());
		}

		private void DirectConnectionInvitation(ShaimDirectConnectionInvitationEvent evnt) {
			OnUIThread(() => new IncomingInviteWindow(evnt).Show());
		}

		private void ConnectionFailed(ShaimConnectionFailedEvent evnt) {
			OnUIThread(() => ContactList.ShowError(evnt.Plugin, evnt.Error));
		}

		private void ProtocolError(ShaimProtocolErrorEvent evnt) {
			OnUIThread(() => ContactList.ShowError(evnt.Plugin, evnt.Error));
		}

		private void ConnectionComplete(ShaimConnectionCompleteEvent evnt) {
			OnUIThread(() => ContactList.ClearError(evnt.Plugin));
		}

		// A protocol asks the user: the answer goes to the response handler it gave for it
		private void RequestDecision(ShaimRequestDecisionEvent evnt) {
			OnUIThread(() => {
				MessageBoxResult result = MessageBox.Show(evnt.Message, evnt.Caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
				ShaimRequestDecisionEvent.Decision decision = result == MessageBoxResult.Yes ? ShaimRequestDecisionEvent.Decision.Yes : ShaimRequestDecisionEvent.Decision.No;
				ShaimRequestDecisionEvent.ResponseHandler response;
				if(evnt.Responses.TryGetValue(decision, out response)) {
					response(evnt.Data);
				}
			});
		}

		#region Preferences of the preference screen
		/// <summary>
		/// The size of the preference screen's panels.
		/// </summary>
		public double PreferencesWindowX {
			get { return preferencesWindowX; }
			set { preferencesWindowX = value; }
		}

		public double PreferencesWindowY {
			get { return preferencesWindowY; }
			set { preferencesWindowY = value; }
		}

		/// <summary>
		/// The skin files of the Skins/SkinList setting.
		/// </summary>
		public List<Skin> UISkins {
			get {
				List<Skin> skins = new List<Skin>();
				foreach(string file in shaimCore.LoadSetting("Skins", "SkinList", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
					skins.Add(new Skin(file));
				}
				return skins;
			}
		}

		/// <summary>
		/// The skin selected in the preference screen's list; none.
		/// </summary>
		public int CurrentSkinList {
			get { return -1; }
		}

		public bool SkinAutoDetect {
			get { return shaimCore.LoadSetting("Skins", "AutoDetect", false); }
			set { shaimCore.SaveSetting("Skins", "AutoDetect", value); }
		}

		public int ContactListPostBarTextStyle {
			get { return (int)shaimCore.LoadSetting("ContactList", "PostBarTextStyle", 0L); }
			set { shaimCore.SaveSetting("ContactList", "PostBarTextStyle", (long)value); }
		}

		public int NotifyOnOnline {
			get { return (int)shaimCore.LoadSetting("ContactList", "NotifyOnOnline", 0L); }
			set { shaimCore.SaveSetting("ContactList", "NotifyOnOnline", (long)value); }
		}

		/// <summary>
		/// DefaultUI has no update check.
		/// </summary>
		public object updateCheckDialog {
			get { return null; }
		}

		public bool SpellCheck {
			get { return shaimCore.LoadSetting(CONVERSATIONS, "SpellCheck", false); }
			set { shaimCore.SaveSetting(CONVERSATIONS, "SpellCheck", value); }
		}

		public bool ShowFormattingToolbar {
			get { return shaimCore.LoadSetting(CONVERSATIONS, "ShowFormattingToolbar", true); }
			set { shaimCore.SaveSetting(CONVERSATIONS, "ShowFormattingToolbar", value); }
		}

		public bool FlashMessageWindow {
			get { return shaimCore.LoadSetting(CONVERSATIONS, "FlashMessageWindow", true); }
			set { shaimCore.SaveSetting(CONVERSATIONS, "FlashMessageWindow", value); }
		}

		public string TimeStampFormat {
			get { return shaimCore.LoadSetting(CONVERSATIONS, "TimeStampFormat", "No timestamps"); }
			set { shaimCore.SaveSetting(CONVERSATIONS, "TimeStampFormat", value); }
		}

		/// <summary>
		/// Where the conversation tabs stand: top, bottom, left, right (MessageWindow.SetTabPosition).
		/// </summary>
		public double TabPosition {
			get { return shaimCore.LoadSetting("Conversation", "TabPosition", 0L); }
			set { shaimCore.SaveSetting("Conversation", "TabPosition", (long)value); }
		}
		#endregion
	}
}
