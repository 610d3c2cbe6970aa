using System;

namespace Common.Tools
{
	public static class StringExtention
	{
		// Case-insensitive equality; two nulls match, a null never matches a string.
		public static bool Match(this string value, string other)
		{
			return String.Equals(value, other, StringComparison.OrdinalIgnoreCase);
		}
	}
}
