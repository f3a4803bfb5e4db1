namespace RemoteControl
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// Contains an enum representation of the supported networks.
    /// </summary>
    [DataContract(Namespace="shaim.framework")]
    public enum Network
    {
        /// <summary>
        /// AIM/ICQ.
        /// </summary>
        [EnumMember]
        AimIcq = 0,

        /// <summary>
        /// MSNGateway/MSN.
        /// </summary>
        [EnumMember]
        Msn = 1,

        /// <summary>
        /// Unknown.
        /// </summary>
        [EnumMember]
        Unknown = 2,
    }
}
