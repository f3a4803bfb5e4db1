/*
 * Values are powers of two, so list memberships combine as flags; for example, Allow|Reverse
 * equals 10.
 */
using System;

namespace renvevio.MsnLib
{
	[Flags]
	public enum UserListType
	{
		None    = 0,
		Forward = 1,
		Allow   = 2,
		Block   = 4,
		Reverse = 8,
		Pending = 16,
	}
}
