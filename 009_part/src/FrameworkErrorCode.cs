namespace RemoteControl
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Some predefined error codes.
    /// </summary>
    [DataContract(Namespace="shaim.framework")]
    public enum FrameworkErrorCode
    {
        /// <summary>
        /// An unknown error.
        /// </summary>
        [EnumMember]
        Unknown = 0,

        /// <summary>
        /// Not signed in.
        /// </summary>
        [EnumMember]
        NotSignedIn = 1,

        /// <summary>
        /// Invalid username or password.
        /// </summary>
        [EnumMember]
        InvalidAccountOrPassword = 2,

        /// <summary>
        /// No username for the type of network.
        /// </summary>
        [EnumMember]
        NoNetworkUsernameMatch = 3,
    }
}
