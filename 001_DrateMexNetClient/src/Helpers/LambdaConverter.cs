/*
 * Wraps a function as a WPF binding converter. The function is applied only to values of type T.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DrateMex.Net.Client.Helpers
{
	// A binding converter from a function of the source value, and optionally back.
	public class LambdaConverter<T> : IValueConverter
	{
		private readonly Func<T, object> convert;
		private readonly Func<object, T> convertBack;

		public LambdaConverter(Func<T, object> convert, Func<object, T> convertBack = null)
		{
			this.convert = convert;
			this.convertBack = convertBack;
		}

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Null and values of other types give Binding.DoNothing, so the target keeps its
			// current value.
			return value is T typed ? convert(typed) : Binding.DoNothing;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Without a back function, the source is never updated.
			return convertBack != null ? (object)convertBack(value) : Binding.DoNothing;
		}
	}
}
