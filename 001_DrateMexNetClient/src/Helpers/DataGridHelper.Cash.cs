using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DrateMex.Net.Client.Helpers
{
	public static partial class DataGridHelper
	{
		// The width of a column that fits the sample value (e.g. the longest status label).
		public static DataGridLength CalculateWidth(this DataGrid grid, string sample)
		{
			var typeface = new Typeface(grid.FontFamily, grid.FontStyle, grid.FontWeight, grid.FontStretch);
			var text = new FormattedText(sample, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, grid.FontSize,
				Brushes.Black, VisualTreeHelper.GetDpi(grid).PixelsPerDip);
			// Room for the sort arrow and the cell padding.
			return new DataGridLength(Math.Ceiling(text.Width) + 16);
		}
	}
}
