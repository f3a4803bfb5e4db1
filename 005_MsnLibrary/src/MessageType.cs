/*
 * Six message kinds; Unknown comes first, so it is zero and the default.
 */
namespace renvevio.MsnLib
{
	public enum MessageType
	{
		Unknown,
		Text,
		Typing,
		Capabilities,
		Nudge,
		SLP,
	}
}
