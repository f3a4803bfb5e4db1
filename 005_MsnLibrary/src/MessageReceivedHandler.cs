/*
 * Callback taking a session, a user and message text as an HTML string.
 */
namespace renvevio.MsnLib
{
	public delegate void MessageReceivedHandler(Session sess, User user, string htmlmessage);
}
