/*
 * Five message error kinds; None is first, so it is zero and the default.
 */
namespace renvevio.MsnLib
{
	public enum MessageErrorType
	{
		None,
		Timeout,
		NoAck,
		SwitchboardError,
		Unknown,
	}
}
