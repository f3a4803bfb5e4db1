/*
 * Callback that receives a CommandProcessor and an MsnCommand to act on.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void CommandHandler(CommandProcessor processor, MsnCommand command);
}
