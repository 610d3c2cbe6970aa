using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Config.Caliburn;

namespace DrateMex.Net.Client.Helpers
{
	public static partial class DataGridHelper
	{
		// A check box column bound to path; the check box in its header passes its state to checkAll (to tick every row).
		// isEnabledPath names a bool property that enables the cell's check box; isReadOnly disables every cell's check box,
		// oneWay binds the cells one way (the row's value is shown, ticking does not write it back).
		public static DataGridColumn CheckBoxColumn(string header, string path, Action<bool> checkAll, bool sortable = false, string isEnabledPath = null,
			bool isReadOnly = false, bool oneWay = false)
		{
			var headerBox = new CheckBox { Content = header, IsThreeState = false };
			headerBox.Checked += (s, e) => checkAll(true);
			headerBox.Unchecked += (s, e) => checkAll(false);
			var cell = new FrameworkElementFactory(typeof(CheckBox));
			cell.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
			cell.SetBinding(ToggleButtonIsChecked, new Binding(path) { Mode = oneWay ? BindingMode.OneWay : BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
			if (isReadOnly)
				cell.SetValue(UIElement.IsEnabledProperty, false);
			else if (isEnabledPath != null)
				cell.SetBinding(UIElement.IsEnabledProperty, new Binding(isEnabledPath));
			return new DataGridTemplateColumn {
				Header = headerBox,
				CellTemplate = new DataTemplate { VisualTree = cell },
				CanUserSort = sortable,
				SortMemberPath = sortable ? path : null,
			};
		}

		private static readonly DependencyProperty ToggleButtonIsChecked = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty;

		// Moves the keyboard focus into the grid, on the current row (the first one when none is current).
		public static void Focus(DataGrid grid)
		{
			grid.Focus();
			if (grid.Items.Count == 0)
				return;
			if (grid.SelectedItem == null)
				grid.SelectedIndex = 0;
			var item = grid.SelectedItem;
			var column = grid.CurrentColumn ?? grid.Columns.FirstOrDefault(x => x.Visibility == Visibility.Visible);
			grid.ScrollIntoView(item);
			if (column == null)
				return;
			grid.CurrentCell = new DataGridCellInfo(item, column);
			grid.UpdateLayout();
			var row = (DataGridRow)grid.ItemContainerGenerator.ContainerFromItem(item);
			var content = column.GetCellContent(row);
			(content?.Parent as DataGridCell ?? (UIElement)row)?.Focus();
			if (content?.Parent is DataGridCell cell)
				Keyboard.Focus(cell);
		}

		// Makes each column at least as wide as its header text.
		public static void CalculateColumnWidths(this DataGrid grid)
		{
			var typeface = new Typeface(grid.FontFamily, grid.FontStyle, grid.FontWeight, grid.FontStretch);
			foreach (var column in grid.Columns) {
				var header = GetHeader(column);
				if (String.IsNullOrEmpty(header))
					continue;
				var text = new FormattedText(header, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, grid.FontSize, Brushes.Black,
					VisualTreeHelper.GetDpi(grid).PixelsPerDip);
				// Room for the sort arrow and the cell padding.
				column.MinWidth = Math.Max(column.MinWidth, Math.Ceiling(text.Width) + 16);
			}
		}

		// Sizes the column with the header to fit the sample value (e.g. "00.00.0000" for a date) or the header.
		public static void CalculateColumnWidth(this DataGrid grid, string sample, string header)
		{
			var column = grid.Columns.FirstOrDefault(x => GetHeader(x) == header);
			if (column == null)
				return;
			var typeface = new Typeface(grid.FontFamily, grid.FontStyle, grid.FontWeight, grid.FontStretch);
			var width = new[] { sample, header }.Max(x => new FormattedText(x, CultureInfo.CurrentUICulture,
				FlowDirection.LeftToRight, typeface, grid.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(grid).PixelsPerDip).Width);
			column.Width = new DataGridLength(Math.Ceiling(width) + 16);
		}

		// The header text of a column, whatever holds it.
		public static string GetHeader(DataGridColumn column)
		{
			switch (column.Header) {
				case null:
					return null;
				case string text:
					return text;
				case TextBlock block:
					return block.Text;
				case ContentControl control:
					return control.Content?.ToString();
				default:
					return column.Header.ToString();
			}
		}

		// The [Description] (or [Display(Name)]) of a property, else its name.
		public static string GetDescription<T>(Expression<Func<T, object>> property)
		{
			var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
			var member = ((MemberExpression)body).Member;
			return member.GetCustomAttribute<DescriptionAttribute>()?.Description
				?? member.GetCustomAttribute<DisplayAttribute>()?.GetName()
				?? member.Name;
		}

		// Fills the totals grid under the grid with one column per column of the grid, bound to the same path of the totals
		// row and kept as wide and as visible as its column, so each total sits under its column.
		public static void BuildTotalColumns(this DataGrid grid, DataGrid total, bool hideHeaders = true)
		{
			total.Columns.Clear();
			total.AutoGenerateColumns = false;
			total.IsReadOnly = true;
			total.CanUserSortColumns = false;
			if (hideHeaders)
				total.HeadersVisibility = DataGridHeadersVisibility.None;
			foreach (var column in grid.Columns) {
				var binding = (column as DataGridBoundColumn)?.Binding as Binding;
				var path = binding?.Path?.Path ?? column.SortMemberPath;
				var totalColumn = new DataGridTextColumnEx {
					Header = column.Header is string ? column.Header : GetHeader(column),
					SortMemberPath = path,
					Binding = String.IsNullOrEmpty(path) ? null : new Binding(path) { Converter = binding?.Converter, StringFormat = binding?.StringFormat },
				};
				BindingOperations.SetBinding(totalColumn, DataGridColumn.WidthProperty,
					new Binding(nameof(DataGridColumn.ActualWidth)) { Source = column, Mode = BindingMode.OneWay, Converter = WidthConverter.Instance });
				BindingOperations.SetBinding(totalColumn, DataGridColumn.VisibilityProperty,
					new Binding(nameof(DataGridColumn.Visibility)) { Source = column, Mode = BindingMode.OneWay });
				total.Columns.Add(totalColumn);
			}
		}

		private class WidthConverter : IValueConverter
		{
			public static readonly WidthConverter Instance = new WidthConverter();

			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				return new DataGridLength((double)value);
			}

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				return ((DataGridLength)value).DisplayValue;
			}
		}

		// Writes the edited value to the row, then asks the row (IDataErrorInfo) about the edited property: on an error
		// the user is warned and the edit is cancelled.
		public static void ValidateEditCommit(DataGridCellEditEndingEventArgs e, IDataErrorInfo row, WindowManager manager)
		{
			if (e.EditAction != DataGridEditAction.Commit)
				return;
			var path = ((e.Column as DataGridBoundColumn)?.Binding as Binding)?.Path?.Path ?? e.Column.SortMemberPath;
			if (String.IsNullOrEmpty(path))
				return;
			if (e.EditingElement is TextBox textBox)
				BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty)?.UpdateSource();
			var error = row[path];
			if (String.IsNullOrEmpty(error))
				return;
			manager.Warning(error);
			e.Cancel = true;
		}
	}
}
