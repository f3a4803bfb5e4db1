/*
 * Turns a SASL failure element into a SaslFailureReason by reading the names of its child
 * elements. Reason is fixed once the constructor returns.
 */
using System;
using renvevio.JabberLib.Delegates;

namespace renvevio.JabberLib.ProtocolElements.SaslElements
{
    internal class FailureElement
    {
        /// <summary>
        /// Starts as Unknown, the enum's first value, and stays so when no child name is
        /// recognised.
        /// </summary>
        private readonly SaslFailureReason reason;

        //===========================================================================
        public FailureElement(Element element)
        {
            // Names are compared case-insensitively; unrecognised names leave the reason
            // unchanged, and when several names are recognised the last one wins. For example,
            // children "text" then "not-authorized" give BadCredentials.
            foreach (Element child in element.Children)
            {
                switch (child.Name.ToLowerInvariant())
                {
                    case "aborted":
                        this.reason = SaslFailureReason.Aborted;
                        break;
                    case "incorrect-encoding":
                        this.reason = SaslFailureReason.IncorrectEncoding;
                        break;
                    case "invalid-mechanism":
                        this.reason = SaslFailureReason.InvalidMechanism;
                        break;
                    case "mechanism-too-weak":
                        this.reason = SaslFailureReason.MechanismTooWeak;
                        break;
                    case "not-authorized":
                        this.reason = SaslFailureReason.BadCredentials;
                        break;
                    case "temporary-auth-failure":
                        this.reason = SaslFailureReason.TemporaryAuthenticationFailure;
                        break;
                }
            }
        }

        //===========================================================================
        public SaslFailureReason Reason
        {
            get { return this.reason; }
        }
    }
}
