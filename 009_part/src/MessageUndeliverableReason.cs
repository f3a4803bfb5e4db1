namespace RemoteControl
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// The reasons a message could not be delivered.
    /// </summary>
    [DataContract(Namespace="shaim.framework")]
    public enum MessageUndeliverableReason
    {
        /// <summary>
        /// The contact is unrecognized by the network.
        /// </summary>
        [EnumMember]
        ContactUnrecognized = 0,

        /// <summary>
        /// The contact is offline and could not receive the message.
        /// </summary>
        [EnumMember]
        ContactOffline = 1,

        /// <summary>
        /// The outgoing message could not be sent.
        /// </summary>
        [EnumMember]
        CantSendMessage = 2,

        /// <summary>
        /// Unknown.
        /// </summary>
        [EnumMember]
        Unknown = 3,
    }
}
