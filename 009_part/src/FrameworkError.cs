namespace RemoteControl
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// A FrameworkError object.
    /// </summary>
    [ServiceKnownType(typeof(FrameworkErrorCode))]
    [DataContract(Namespace="shaim.framework")]
    public class FrameworkError
    {
        /// <summary>
        /// The error code.
        /// </summary>
        private FrameworkErrorCode errorCode;

        /// <summary>
        /// The error description.
        /// </summary>
        private string description;

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameworkError"/> class.
        /// </summary>
        public FrameworkError()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameworkError"/> class.
        /// </summary>
        /// <param name="errorCode">The FrameworkErrorCode.</param>
        /// <param name="description">A description of the error.</param>
        public FrameworkError(FrameworkErrorCode errorCode, string description)
        {
            // The parameterless constructor used by the serializer leaves ErrorCode at Unknown,
            // the zero value, and Description null.
            this.errorCode = errorCode;
            this.description = description;
        }

        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        [DataMember]
        public FrameworkErrorCode ErrorCode
        {
            // Both data members travel as the detail of a FaultException<FrameworkError>, so a
            // client can branch on the code while showing the description text.
            get { return this.errorCode; }
            set { this.errorCode = value; }
        }

        /// <summary>
        /// Gets or sets a description of the error.
        /// </summary>
        [DataMember]
        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }
    }
}
