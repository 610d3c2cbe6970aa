/*
 * Multi-value converter that converts each bound value with System.Convert.ToBoolean and combines
 * them with AND, so it returns true only when all of them are true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using ReactiveUI;
using DrateMex.Net.Client.ViewModels;
using Caliburn.Micro;

namespace DrateMex.Net.Client.Views
{
    public class MultiplyAndValuesConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Starting at true makes an empty array yield true.
            var not4Complete = true;
            foreach (object value in values)
                not4Complete &= System.Convert.ToBoolean(value);
            return not4Complete;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Supports one-way bindings only; writing back through a two-way binding throws.
            throw new NotImplementedException();
        }
    }
}
