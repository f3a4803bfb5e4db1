/*
 * Callback taking a session, a user and a plain message string.
 */
namespace renvevio.MsnLib
{
	public delegate void PersonalMessageReceivedHandler(Session sess, User user, string message);
}
