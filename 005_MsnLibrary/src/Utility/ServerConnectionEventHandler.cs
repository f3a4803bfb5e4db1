/*
 * Callback taking only a ServerConnection, for events that carry no data.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void ServerConnectionEventHandler(ServerConnection conn);
}
