/*
 * Rounds money half away from zero, so -2.345 to two digits gives -2.35. Null stays null.
 */
using System;

namespace DrateMex.Net.Client.Helpers
{
	// Money rounding: half away from zero (1.005 -> 1.01).
	public static class NullableHelper
	{
		public static decimal? Round(this decimal? value, int digits)
		{
			return value?.Round(digits);
		}

		public static decimal Round(this decimal value, int digits)
		{
			return Math.Round(value, digits, MidpointRounding.AwayFromZero);
		}
	}
}
