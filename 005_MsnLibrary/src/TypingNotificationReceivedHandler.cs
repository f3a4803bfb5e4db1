/*
 * Callback taking a session and a user, with no typing details.
 */
namespace renvevio.MsnLib
{
	public delegate void TypingNotificationReceivedHandler(Session sess, User user);
}
