/*
 * Two connection kinds; NameServer is zero and therefore the default.
 */
namespace renvevio.MsnLib.Utility
{
	public enum ServerConnectionType
	{
		NameServer,
		SwitchBoard,
	}
}
