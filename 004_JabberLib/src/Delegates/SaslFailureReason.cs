/*
 * Reasons a SASL negotiation can fail, filled in from a failure element.
 */
namespace renvevio.JabberLib.Delegates
{
    public enum SaslFailureReason
    {
        Unknown,
        Aborted,
        IncorrectEncoding,
        InvalidMechanism,
        MechanismTooWeak,
        BadCredentials,
        TemporaryAuthenticationFailure
    }
}
