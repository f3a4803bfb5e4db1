/*
 * Callback taking a Nexus and its login parameters as one string.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void NexusAuthenticatedHandler(Nexus nexus, string loginparameters);
}
