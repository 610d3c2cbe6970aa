using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace DrateMex.Net.Client.Helpers
{
	// An enum value shown as the entry of the list of descriptions given as the parameter (SimpleSettingsView).
	public class ComboBoxSelectedItemConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return ((IEnumerable<ValueDescription>)parameter).FirstOrDefault(x => Equals(x.Value, value));
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return (value as ValueDescription)?.Value;
		}
	}

	// An amount of money as text with two decimals; a comma or a point separates the kopecks.
	public class MoneyConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value == null ? "" : System.Convert.ToDecimal(value).ToString("0.00", culture);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var text = (value as string ?? "").Trim().Replace(" ", "").Replace(",", ".");
			if (text == "" && Nullable.GetUnderlyingType(targetType) != null)
				return null;
			if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var result))
				return System.Convert.ChangeType(result, Nullable.GetUnderlyingType(targetType) ?? targetType);
			return Binding.DoNothing;
		}
	}
}
