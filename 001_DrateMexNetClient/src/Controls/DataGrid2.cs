using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace DrateMex.Net.Client.Controls
{
	/// <summary>
	/// DataGrid of the screens. Enter outside cell editing is left to the screen (EnterItem, KeyDown
	/// handlers) instead of moving to the next row; a totals grid follows its columns; an address
	/// column shows only when the rows come from more than one address.
	/// </summary>
	public class DataGrid2 : DataGrid
	{
		public static readonly DependencyProperty ConfigNameProperty =
			DependencyProperty.Register(nameof(ConfigName), typeof(string), typeof(DataGrid2));

		private DataGridColumn addressColumn;
		private DataGrid total;
		private bool isEditing;

		public DataGrid2()
		{
			ColumnDefinitions.CollectionChanged += ColumnDefinitionsChanged;
			LayoutUpdated += (sender, args) => SyncTotal();
			AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
		}

		/// <summary>
		/// Key of the saved column settings of this grid; the grid name is used when it is empty.
		/// </summary>
		public string ConfigName
		{
			get { return (string)GetValue(ConfigNameProperty); }
			set { SetValue(ConfigNameProperty, value); }
		}

		/// <summary>
		/// Column definitions given in markup; each one becomes a text column.
		/// </summary>
		public ObservableCollection<DataGrid2Column> ColumnDefinitions { get; } = new ObservableCollection<DataGrid2Column>();

		/// <summary>
		/// The column that names the address of a row. Null leaves every column as it is.
		/// </summary>
		public DataGridColumn AddressColumn
		{
			get { return addressColumn; }
			set
			{
				addressColumn = value;
				UpdateAddressColumn();
			}
		}

		/// <summary>
		/// Totals grid under this one: its columns take the widths and visibility of the columns of
		/// the same index and it scrolls horizontally with this grid.
		/// </summary>
		public DataGrid Total
		{
			get { return total; }
			set
			{
				total = value;
				SyncTotal();
			}
		}

		/// <summary>
		/// Scrolls to the last row, so that a following ScrollIntoView brings its row to the top.
		/// False when the template is not applied yet.
		/// </summary>
		public bool TryScrollToEnd()
		{
			var viewer = GetScrollViewer(this);
			if (viewer == null)
				return false;
			viewer.ScrollToEnd();
			viewer.UpdateLayout();
			return true;
		}

		protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
		{
			base.OnBeginningEdit(e);
			isEditing = !e.Cancel;
		}

		protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
		{
			base.OnCellEditEnding(e);
			isEditing = e.Cancel;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			// Enter while not editing reaches the handlers of the screen unhandled.
			if (e.Key == Key.Enter && !isEditing)
				return;
			base.OnKeyDown(e);
		}

		protected override void OnItemsSourceChanged(System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue)
		{
			base.OnItemsSourceChanged(oldValue, newValue);
			UpdateAddressColumn();
		}

		protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
		{
			base.OnItemsChanged(e);
			UpdateAddressColumn();
		}

		private void UpdateAddressColumn()
		{
			var column = addressColumn;
			if (column == null)
				return;
			var path = column.SortMemberPath;
			if (String.IsNullOrEmpty(path))
				path = ((column as DataGridBoundColumn)?.Binding as Binding)?.Path?.Path;
			if (String.IsNullOrEmpty(path))
				return;
			var addresses = Items.OfType<object>().Select(x => GetValue(x, path)).Distinct().Take(2).Count();
			column.Visibility = addresses > 1 ? Visibility.Visible : Visibility.Collapsed;
		}

		private static object GetValue(object item, string path)
		{
			foreach (var name in path.Split('.')) {
				if (item == null)
					return null;
				item = item.GetType().GetProperty(name)?.GetValue(item, null);
			}
			return item;
		}

		private void SyncTotal()
		{
			if (total == null || total.Columns.Count != Columns.Count)
				return;
			for (var i = 0; i < Columns.Count; i++) {
				var column = Columns[i];
				var totalColumn = total.Columns[i];
				if (totalColumn.Visibility != column.Visibility)
					totalColumn.Visibility = column.Visibility;
				if (totalColumn.DisplayIndex != column.DisplayIndex && column.DisplayIndex < total.Columns.Count)
					totalColumn.DisplayIndex = column.DisplayIndex;
				if (Math.Abs(totalColumn.ActualWidth - column.ActualWidth) > 0.5)
					totalColumn.Width = new DataGridLength(column.ActualWidth);
			}
		}

		private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			if (total == null || e.HorizontalChange == 0 || e.OriginalSource != GetScrollViewer(this))
				return;
			GetScrollViewer(total)?.ScrollToHorizontalOffset(e.HorizontalOffset);
		}

		private static ScrollViewer GetScrollViewer(DataGrid grid)
		{
			return grid.Template?.FindName("DG_ScrollViewer", grid) as ScrollViewer;
		}

		private void ColumnDefinitionsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			AutoGenerateColumns = false;
			if (e.Action == NotifyCollectionChangedAction.Add) {
				foreach (DataGrid2Column definition in e.NewItems) {
					Columns.Add(new DataGridTextColumnEx {
						Header = definition.Header,
						Binding = definition.Binding,
						Width = definition.Width,
					});
				}
			}
		}
	}

	/// <summary>
	/// A column of DataGrid2.ColumnDefinitions: header, binding and width of a text column.
	/// </summary>
	public class DataGrid2Column
	{
		public object Header { get; set; }
		public BindingBase Binding { get; set; }
		public DataGridLength Width { get; set; } = DataGridLength.Auto;
	}
}
