using System;

namespace DrateMex.Net.Client.Helpers
{
	// Bytes of a number, most significant first, as the fiscal registers' tags carry them.
	public static class BigEndian
	{
		public static byte[] GetBytes(ulong value)
		{
			var bytes = BitConverter.GetBytes(value);
			if (BitConverter.IsLittleEndian)
				Array.Reverse(bytes);
			return bytes;
		}
	}
}
