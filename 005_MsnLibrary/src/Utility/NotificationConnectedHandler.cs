/*
 * Callback taking only the Notification instance, with no further data.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void NotificationConnectedHandler(Notification notification);
}
