/*
 * Callback taking only a session and a user, with no other data.
 */
namespace renvevio.MsnLib
{
	public delegate void NudgeReceivedHandler(Session sess, User user);
}
