/*
 * Callback taking a session and a user, the same shape as the nudge callback.
 */
namespace renvevio.MsnLib
{
	public delegate void UserItemReceivedHandler(Session sess, User user);
}
