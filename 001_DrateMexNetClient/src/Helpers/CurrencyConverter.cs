using System;

namespace DrateMex.Net.Client.Helpers
{
	// A sum of money as the printed totals write it before "руб": roubles with digit grouping and two kopeck digits.
	public static class CurrencyConverter
	{
		public static string Convert(decimal value)
		{
			return value.ToString("#,0.00");
		}
	}
}
