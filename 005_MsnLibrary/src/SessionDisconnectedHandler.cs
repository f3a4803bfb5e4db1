/*
 * Callback that pairs a session with an MsnErrorCode value.
 */
namespace renvevio.MsnLib
{
	public delegate void SessionDisconnectedHandler(Session sess, MsnErrorCode error);
}
