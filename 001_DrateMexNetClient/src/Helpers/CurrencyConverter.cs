using System;
using System.Globalization;
using System.Windows.Data;

namespace DrateMex.Net.Client.Helpers
{
	// A sum of money as the printed totals and the money columns write it: roubles with digit grouping and two kopeck
	// digits. A column bound to a NotifyValue holder shows the sum it holds.
	public class CurrencyConverter : IValueConverter
	{
		public static readonly CurrencyConverter Instance = new CurrencyConverter();

		public static string Convert(decimal value)
		{
			return value.ToString("#,0.00");
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is NotifyValue<decimal> holder)
				value = holder.Value;
			return value == null ? null : Convert(System.Convert.ToDecimal(value));
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Decimal.TryParse(value as string, NumberStyles.Number, culture, out var result) ? (object)result : Binding.DoNothing;
		}
	}
}
