/*
 * Lets a DataGrid replace its built-in column sorting with an IComparer set on the
 * ListCollectionView behind its items. Setting the attached AllowCustomSort flag to true
 * subscribes a Sorting handler, and clearing it unsubscribes. On each header click the handler
 * flips the column's direction, then ApplySort installs the column's attached Sorter or, if none,
 * a comparer that orders Stock items by Exp.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Controls
{
	public class DataGridSort
	{
		/// <summary>
		/// A Sorter attached to a column is installed as is, so ApplySort passes it no sort
		/// direction.
		/// </summary>
		public static readonly DependencyProperty SorterProperty = DependencyProperty
			.RegisterAttached("Sorter", typeof(IComparer), typeof(DataGridSort));

		public static readonly DependencyProperty AllowCustomSortProperty =
			DependencyProperty.RegisterAttached("AllowCustomSort", typeof(bool), typeof(DataGridSort),
				new UIPropertyMetadata(false, OnAllowCustomSortChanged));

		public static IComparer GetSorter(DataGridColumn column)
		{
			return (IComparer)column.GetValue(SorterProperty);
		}

		public static void SetSorter(DataGridColumn column, IComparer value)
		{
			column.SetValue(SorterProperty, value);
		}

		public static bool GetAllowCustomSort(DataGrid grid)
		{
			return (bool)grid.GetValue(AllowCustomSortProperty);
		}

		public static void SetAllowCustomSort(DataGrid grid, bool value)
		{
			grid.SetValue(AllowCustomSortProperty, value);
		}

		private static void OnAllowCustomSortChanged(
			DependencyObject obj,
			DependencyPropertyChangedEventArgs e)
		{
			var dataGrid = (DataGrid)obj;
			var oldValue = (bool)e.OldValue;
			var newValue = (bool)e.NewValue;

			if (!oldValue && newValue)
			{
				dataGrid.Sorting += HandleCustomSorting;
			}
			else
			{
				// Unsubscribing when no handler is attached is harmless, so this branch also
				// covers a false-to-false change.
				dataGrid.Sorting -= HandleCustomSorting;
			}
		}

		public static bool ApplySort(DataGrid grid, DataGridColumn column)
		{
			// Views that are not a ListCollectionView get false, which leaves the event unhandled
			// so the grid's default sort runs.
			if (!(CollectionViewSource.GetDefaultView(grid.ItemsSource) is ListCollectionView view))
				return false;

			// A null SortDirection becomes Ascending, the enum's default value.
			view.CustomSort = GetSorter(column) ?? new DataGridSortComparer(column.SortDirection.GetValueOrDefault());
			return true;
		}

		private static void HandleCustomSorting(object sender, DataGridSortingEventArgs e)
		{
			var dataGrid = (DataGrid) sender;

			// toggle manually here because the Sorting event is called
			// before the sort actions are performed automatically
			e.Column.SortDirection = e.Column.SortDirection == ListSortDirection.Ascending
				? ListSortDirection.Descending
				: ListSortDirection.Ascending;

			if (ApplySort(dataGrid, e.Column))
			{
				e.Handled = true;
			}
		}

		private class DataGridSortComparer : IComparer
		{
			private ListSortDirection sortDirection;

			public DataGridSortComparer(ListSortDirection sortDirection)
			{
				this.sortDirection = sortDirection;
			}

			public int Compare(object x, object y)
			{
				var a = x as Stock;
				var b = y as Stock;
				// A missing Exp counts as DateTime.MinValue, so undated stock sorts first when
				// ascending and last when descending.
				var result = (a.Exp ?? DateTime.MinValue).CompareTo(b.Exp ?? DateTime.MinValue);

				if (sortDirection == ListSortDirection.Descending)
				{
					result = -result;
				}

				return result;
			}
		}
	}
}
