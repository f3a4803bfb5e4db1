using System;
using System.Diagnostics;

namespace renvevio.MsnLib.Utility
{
	/// <summary>
	/// The library's debug log; a listener added to System.Diagnostics.Trace receives it
	/// </summary>
	public static class Logging
	{
		public static void WriteString(string message)
		{
			// Null or empty messages are dropped, and trailing whitespace and newlines are
			// trimmed.
			if (!String.IsNullOrEmpty(message))
				Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " MsnLib: " + message.TrimEnd());
		}
	}
}
