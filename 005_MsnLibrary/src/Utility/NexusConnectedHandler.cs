/*
 * Callback taking only the Nexus instance, with no further data.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void NexusConnectedHandler(Nexus nexus);
}
