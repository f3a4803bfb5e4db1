/*
 * Callback that receives a CommandProcessor and a Message object.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void MessageHandler(CommandProcessor processor, Message message);
}
