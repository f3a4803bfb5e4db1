/*
 * Seven switchboard errors; None is zero, so it is the default value.
 */
namespace renvevio.MsnLib.Utility
{
	public enum SwitchboardError
	{
		None,
		CantJoinConversation,
		SelfOffline,
		OtherOffline,
		Connection,
		SendingTooFast,
		Unknown,
	}
}
