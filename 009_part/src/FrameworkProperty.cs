namespace RemoteControl
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// The framework properties.
    /// </summary>
    [DataContract(Namespace="shaim.framework")]
    public enum FrameworkProperty
    {
        /// <summary>
        /// Are we signed in?
        /// </summary>
        [EnumMember]
        IsSignedIn = 0,
    }
}
