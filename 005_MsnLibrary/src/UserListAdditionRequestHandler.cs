/*
 * Callback taking a session and a user, with no request data.
 */
namespace renvevio.MsnLib
{
	public delegate void UserListAdditionRequestHandler(Session sess, User user);
}
