/*
 * Two switchboard kinds; Conversation is zero and therefore the default.
 */
namespace renvevio.MsnLib.Utility
{
	public enum SwitchboardType
	{
		Conversation,
		FileTransfer,
	}
}
