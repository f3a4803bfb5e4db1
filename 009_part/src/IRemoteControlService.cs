namespace RemoteControl
{
    using System.ServiceModel;

    /// <summary>
    /// The remote control API for Shaim.
    /// </summary>
    [ServiceKnownType(typeof (FrameworkProperty))]
    [ServiceContract(Namespace = "shaim.framework", CallbackContract = typeof (IRemoteControlServiceCallback))]
    [ServiceKnownType(typeof (FrameworkError))]
    public interface IRemoteControlService
    {
        /// <summary>
        /// Registers a remote control client to receive callbacks.
        /// </summary>
        [OperationContract]
        void RegisterServiceClient();

        /// <summary>
        /// Unregisters a remote control client.
        /// </summary>
        [OperationContract]
        void UnregisterServiceClient();

        /// <summary>
        /// Creates a new shaim account.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="accountPassword">The account password.</param>
        /// <param name="autoStart">Whether to autostart when Shaim goes live.</param>
        /// <returns>A FrameworkError fault if something goes wrong.</returns>
        [FaultContract(typeof(FrameworkError))]
        [OperationContract]
        void CreateNewAccount(string accountName, string accountPassword, bool autoStart);

        /// <summary>
        /// Changes the password for an existing account.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="oldPassword">The old password.</param>
        /// <param name="newPassword">The new password.</param>
        /// <returns>A FrameworkError fault if something goes wrong.</returns>
        [FaultContract(typeof(FrameworkError))]
        [OperationContract]
        void UpdateAccountPassword(string accountName, string oldPassword, string newPassword);

        /// <summary>
        /// Changes the auto start for an account.
        /// </summary>
        /// <param name="accountName">Name of account.</param>
        /// <param name="accountPassword">Account password.</param>
        /// <param name="isAutoStart">True if autostart on load.</param>
        /// <returns>A FrameworkError fault if something goes wrong.</returns>
        [FaultContract(typeof(FrameworkError))]
        [OperationContract]
        void UpdateAccountAutostart(string accountName, string accountPassword, bool isAutoStart);

        /// <summary>
        /// Adds a user credential record for the account.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="accountPassword">The account password.</param>
        /// <param name="protocolNetwork">The network for which to store the credentials.</param>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns>A FrameworkError fault if something goes wrong.</returns>
        [FaultContract(typeof(FrameworkError))]
        [OperationContract]
        void AddProtocolToAccount(string accountName, string accountPassword, Network protocolNetwork, string username, string password);

        /// <summary>
        /// Signs in an account.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="accountPassword">The account password.</param>
        /// <returns>A FrameworkError fault if something goes wrong.</returns>
        [FaultContract(typeof(FrameworkError))]
        [OperationContract]
        void ConnectToAccount(string accountName, string accountPassword);

        /// <summary>
        /// Signs out of the account and all protocols.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="accountPassword">The account password.</param>
        [OperationContract]
        void DisconnectAccount(string accountName, string accountPassword);

        /// <summary>
        /// Reloads remote control preferences.
        /// </summary>
        [OperationContract]
        void ReloadPreferences();

        /// <summary>
        /// Returns this framework's representation of some properties.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <returns>True if the property is set.</returns>
        [OperationContract]
        bool GetFrameworkProperty(FrameworkProperty property);

        /// <summary>
        /// Sets the active account's user information.
        /// </summary>
        /// <param name="userInfo">The user information.</param>
        /// <returns>A FrameworkError fault if something goes wrong.</returns>
        [FaultContract(typeof(FrameworkError))]
        [OperationContract]
        void SetUserInfo(string userInfo);

        /// <summary>
        /// Send an instant message.
        /// </summary>
        /// <param name="message">The InstantMessage.</param>
        /// <returns>A FrameworkError fault if something goes wrong.</returns>
        [FaultContract(typeof(FrameworkError))]
        [OperationContract]
        void SendMessage(InstantMessage message);
    }

    /// <summary>
    /// The remote control callback interface.  Remote control clients
    /// implement this interface to receive server callbacks.
    /// </summary>
    [ServiceKnownType(typeof(MessageUndeliverableReason))]
    public interface IRemoteControlServiceCallback
    {
        /// <summary>
        /// Passes along an incoming message from a protocol.
        /// </summary>
        /// <param name="message">An InstantMessage.</param>
        [OperationContract(IsOneWay = true)]
        void MessageReceived(InstantMessage message);

        /// <summary>
        /// Informs the client that the shaim signed in status has changed.
        /// </summary>
        /// <param name="isSignedIn">True if the account and/or protocols are signed in</param>
        [OperationContract(IsOneWay = true)]
        void SignedInChanged(bool isSignedIn);

        /// <summary>
        /// Informs the client that a sent message could not be delivered.
        /// </summary>
        /// <param name="message">An InstantMessage.</param>
        /// <param name="reason">A shaim.framework.MessageUndeliverableReason.</param>
        [OperationContract(IsOneWay = true)]
        void MessageUndeliverable(InstantMessage message, MessageUndeliverableReason reason);
    }
}
