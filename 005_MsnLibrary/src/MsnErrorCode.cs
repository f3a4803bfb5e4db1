/*
 * Five error codes; ServerUnavailable is zero, so it is the default value.
 */
namespace renvevio.MsnLib
{
	public enum MsnErrorCode
	{
		ServerUnavailable,
		AuthenticationFailed,
		ProtocolVersionNotSupported,
		ServerShuttingDown,
		SignedInElsewhere,
	}
}
