/*
 * Callback taking a Nexus and a failure message string.
 */
namespace renvevio.MsnLib.Utility
{
	public delegate void NexusAuthenticationFailedHandler(Nexus nexus, string message);
}
