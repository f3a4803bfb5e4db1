/*
 * Callback taking a ServerConnection and an error description string.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void ServerConnectionErrorHandler(ServerConnection conn, string error);
}
