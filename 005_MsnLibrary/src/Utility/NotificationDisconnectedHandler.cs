/*
 * Callback taking only the Notification; no reason or code is passed.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void NotificationDisconnectedHandler(Notification notification);
}
