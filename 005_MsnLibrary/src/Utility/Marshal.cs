/*
 * Byte and string helpers for parsing network replies. They provide a straightforward
 * byte-sequence search, line-ending normalisation to CRLF, and readers that take 32- or 64-bit
 * unsigned integers from a buffer and advance the caller's index past them.
 */
using System;

namespace renvevio.MsnLib.Utility
{
	internal static class Marshal
	{
		public static int IndexOf(byte[] buffer, byte[] search, int start)
		{
			// A match is only reported when start + search.Length is less than buffer.Length; with
			// a 10-byte buffer and a 4-byte pattern, the start must be 5 or less.
			if (start + search.Length >= buffer.Length)
				return -1;
			if (buffer == null || search == null)
				return -1;

			for (int i = start; i < buffer.Length; i++)
			{
				int ls = 0;
				for (; ls < search.Length && i + ls < buffer.Length; ls++)
					if (buffer[i + ls] != search[ls])
						break;
				if (ls == search.Length)
					return i;
			}
			return -1;
		}

		public static string EnsureCRLF(string message)
		{
			// Collapsing CRLF to LF first prevents existing pairs from becoming "\r\r\n".
			return message.Replace("\r\n", "\n").Replace("\n", "\r\n");
		}

		#region Binary data marshalling functions
		public static UInt32 ByteArrayToUint32(byte[] buffer, ref int index)
		{
			UInt32 result = BitConverter.ToUInt32(buffer, index);
			index += 4;
			return result;
		}

		public static UInt32 ByteArrayToUint32BE(byte[] buffer, ref int index)
		{
			// Reads bytes most-significant first, so 00 00 01 02 gives 258; the BitConverter
			// readers use the machine's byte order instead.
			UInt32 result = (UInt32)(buffer[index] << 24 | buffer[index + 1] << 16 | buffer[index + 2] << 8 | buffer[index + 3]);
			index += 4;
			return result;
		}

		public static UInt64 ByteArrayToUint64(byte[] buffer, ref int index)
		{
			UInt64 result = BitConverter.ToUInt64(buffer, index);
			index += 8;
			return result;
		}
		#endregion
	}
}
