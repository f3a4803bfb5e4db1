/*
 * Callback taking a Notification and an error text string.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void NotificationConnectionFailedHandler(Notification notification, string error);
}
