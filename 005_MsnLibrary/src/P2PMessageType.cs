/*
 * Single-member enum; Invitation is zero and therefore the default.
 */
namespace renvevio.MsnLib
{
	public enum P2PMessageType
	{
		Invitation,
	}
}
