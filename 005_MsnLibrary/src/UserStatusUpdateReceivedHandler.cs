/*
 * Callback taking a session and a user, with no separate status argument.
 */
namespace renvevio.MsnLib
{
	public delegate void UserStatusUpdateReceivedHandler(Session sess, User user);
}
