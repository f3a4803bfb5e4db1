/*
 * Starts a fresh MSN session for the account. It first clears the contacts held by the plugin,
 * then builds a Session from the username and the account password, routes its sockets through the
 * core's proxy and subscribes every session event to this class's handlers. Only after all of that
 * does it log in to the configured server and port, so handlers are in place before the session
 * can raise anything.
 */
using renvevio.shaim;
using renvevio.MsnLib;

namespace MsnLib
{
    public partial class MsnLib
    {
        #region Signin Handling

        /// <summary>
        /// Makes a new MSN session for the account, wires its events to the _session_* handlers and logs in to _server:_port
        /// </summary>
        private void StartSession()
        {
            // Contacts from an earlier session are dropped before the new session begins reporting
            // its list.
            _allcontacts.Clear();
            _session = new Session(_info.Username, _info.ReadCleartextPassword(_acctpass));
            // Socket creation is left to the core, so the global proxy settings apply to this
            // connection too.
            _session.ProxiedSocketFactory = shaimCore.ConnectThroughGlobalProxy;
            // User info is copied only when the core has an active account; otherwise the session
            // keeps its own defaults.
            if (shaimCore.ActiveAccount != null)
                SetUserInfo(shaimCore.ActiveAccount.UserInfo);
            _session.LoginProgressUpdate += _session_LoginProgressUpdate;
            _session.LoginFailed += _session_LoginFailed;
            _session.LoginComplete += _session_LoginComplete;
            _session.SessionDisconnected += _session_SessionDisconnected;
            _session.UserListAdditionRequest += _session_UserListAdditionRequest;
            _session.UserStatusUpdateReceived += _session_UserStatusUpdateReceived;
            _session.PersonalMessageReceived += _session_PersonalMessageReceived;
            _session.UserItemReceived += _session_UserItemReceived;
            _session.GroupItemReceived += _session_GroupItemReceived;
            _session.MessageReceived += _session_MessageReceived;
            _session.TypingNotificationReceived += _session_TypingNotificationReceived;
            _session.NudgeReceived += _session_NudgeReceived;
            _session.FileTransferInvitationReceived += _session_FileTransferInvitationReceived;

            // The handlers above must stay attached before Login, or events raised as soon as
            // login starts would be lost.
            shaimCore.LogMessage(this, ShaimLogLevel.Low, "Signing in to {0}:{1}", _server, _port);
            _session.Login(_server, _port);
        }

        #endregion
    }
}
