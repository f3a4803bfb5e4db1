using System.Windows;
using System.Windows.Threading;

using renvevio.shaim;
using renvevio.shaim.Utils;

namespace DefaultUI {
	/// <summary>
	/// The incoming events the UI set shows.
	/// </summary>
	public partial class DefaultUISet {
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

		/// <summary>
		/// BeginInvoke queues the action and returns at once, so the protocol thread never waits on
		/// the UI. Actions of equal priority run in the order queued.
		/// </summary>
		private void OnUIThread(AnonInvoker action) {
			application.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
		}

		private void MessageReceived(ShaimMessageReceivedEvent evnt) {
			OnUIThread(() => {
				// A message with a chat room goes to the room, any other to a conversation.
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
			// Failures and protocol errors both show in the contact list against their plugin.
			OnUIThread(() => ContactList.ShowError(evnt.Plugin, evnt.Error));
		}

		private void ProtocolError(ShaimProtocolErrorEvent evnt) {
			OnUIThread(() => ContactList.ShowError(evnt.Plugin, evnt.Error));
		}

		private void ConnectionComplete(ShaimConnectionCompleteEvent evnt) {
			// A completed connection clears the error shown for that plugin.
			OnUIThread(() => ContactList.ClearError(evnt.Plugin));
		}

		// A protocol asks the user: the answer goes to the response handler it gave for it
		private void RequestDecision(ShaimRequestDecisionEvent evnt) {
			OnUIThread(() => {
				MessageBoxResult result = MessageBox.Show(evnt.Message, evnt.Caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
				// Any answer but Yes counts as No.
				ShaimRequestDecisionEvent.Decision decision = result == MessageBoxResult.Yes ? ShaimRequestDecisionEvent.Decision.Yes : ShaimRequestDecisionEvent.Decision.No;
				ShaimRequestDecisionEvent.ResponseHandler response;
				// A decision the protocol gave no handler for is ignored. The handler gets the
				// event's Data.
				if(evnt.Responses.TryGetValue(decision, out response)) {
					response(evnt.Data);
				}
			});
		}
	}
}
