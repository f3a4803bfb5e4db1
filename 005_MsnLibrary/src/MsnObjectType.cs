/*
 * Explicit values; Unknown is -1, and no member is zero, so default(MsnObjectType) names no
 * member.
 */
namespace renvevio.MsnLib
{
	public enum MsnObjectType
	{
		Unknown = -1,
		Reserved1 = 1,
		Emoticon = 2,
		UserImage = 3,
		Reserved2 = 4,
		Background = 5,
	}
}
