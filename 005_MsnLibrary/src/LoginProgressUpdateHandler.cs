/*
 * Callback signature that pairs a session with a LoginStep value.
 */
namespace renvevio.MsnLib
{
	public delegate void LoginProgressUpdateHandler(Session sess, LoginStep step);
}
