namespace RemoteControl
{
    using System;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// An InstantMessage object.  This object contains instant messages as they appear
    /// to the user and all of the required associated information.
    /// </summary>
    [ServiceKnownType(typeof(Network))]
    [DataContract(Namespace="shaim.framework")]
    public class InstantMessage
    {
        /// <summary>
        /// The network.
        /// </summary>
        private Network network;

        /// <summary>
        /// The recipient.
        /// </summary>
        private string to;

        /// <summary>
        /// The sender.
        /// </summary>
        private string from;

        /// <summary>
        /// The message.
        /// </summary>
        private string message;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstantMessage"/> class.
        /// </summary>
        public InstantMessage()
        {
        }

        /// <summary>
        /// Gets or sets the network.
        /// </summary>
        [DataMember]
        public Network Network
        {
            get { return this.network; }
            set { this.network = value; }
        }

        /// <summary>
        /// Gets or sets the recipient for the message.
        /// </summary>
        [DataMember]
        public string To
        {
            get { return this.to; }
            set { this.to = value; }
        }

        /// <summary>
        /// Gets or sets the sender of the message.
        /// </summary>
        [DataMember]
        public string From
        {
            get { return this.from; }
            set { this.from = value; }
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        [DataMember]
        public string Message
        {
            get { return this.message; }
            set { this.message = value; }
        }

        /// <summary>
        /// Gets a timestamp indicating when this object was created.
        /// </summary>
        public DateTime Timestamp
        {
            // The service's sent message cache ages entries by this value, so a message that
            // arrived over the service must carry its arrival time here rather than the default
            // DateTime.
            get { return this.timestamp; }
        }
        /// <summary>
        /// Not a data member, so the time never crosses the wire: each side keeps its own local
        /// creation or arrival time, taken from DateTime.Now.
        /// </summary>
        private DateTime timestamp = DateTime.Now;

        /// <summary>
        /// Sets the timestamp of a message that arrives over the service: the serializer runs no initializer.
        /// </summary>
        /// <param name="context">Unused.</param>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // Runs before any data member is filled in, so the stamp is the moment deserialization
            // began.
            this.timestamp = DateTime.Now;
        }
    }
}
