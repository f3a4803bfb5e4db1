/*
 * Callback that receives just an MsnCommand, with no processor argument.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void PayloadReceivedHandler(MsnCommand command);
}
