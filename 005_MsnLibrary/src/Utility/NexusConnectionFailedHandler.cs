/*
 * Callback taking a Nexus and an error message string.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void NexusConnectionFailedHandler(Nexus nexus, string message);
}
