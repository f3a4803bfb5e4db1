/*
 * Default is an alias of InstantMessage; both equal zero, and ChatRoom is one.
 */
namespace renvevio.MsnLib.Utility
{
	public enum SwitchboardSubType
	{
		InstantMessage,
		ChatRoom,
		Default = InstantMessage,
	}
}
