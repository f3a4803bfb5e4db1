/*
 * Callback given a CommandProcessor, a Transaction and an integer error code.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void CommandErrorHandler(CommandProcessor processor, Transaction trans, int error);
}
