/*
 * Nine statuses; Offline comes first, so it is zero and the default.
 */
namespace renvevio.MsnLib
{
	public enum UserStatus
	{
		Offline,
		Available,
		Busy,
		Idle,
		Hidden,
		BeRightBack,
		Away,
		Phone,
		Lunch,
	}
}
