using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Caliburn.Micro;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The columns of a grid in their shown order: the user moves them (Up, Down), hides or shows them and sets
	/// their width; OK puts the result on the grid, Cancel leaves the grid as it was.
	/// </summary>
	public class GridConfig : Screen, ICancelable
	{
		private readonly DataGrid grid;
		private ColumnItem currentColumn;

		public GridConfig(DataGrid grid)
		{
			this.grid = grid;
			DisplayName = "Настройка таблицы";
			WasCancelled = true;
			Columns = new ObservableCollection<ColumnItem>(grid.Columns.OrderBy(x => x.DisplayIndex).Select(x => new ColumnItem(x)));
			CurrentColumn = Columns.FirstOrDefault();
		}

		public ObservableCollection<ColumnItem> Columns { get; }
		public bool WasCancelled { get; private set; }

		public ColumnItem CurrentColumn
		{
			get => currentColumn;
			set {
				currentColumn = value;
				NotifyOfPropertyChange(nameof(CurrentColumn));
			}
		}

		public void Up()
		{
			Move(-1);
		}

		public void Down()
		{
			Move(1);
		}

		public void Hide()
		{
			if (CurrentColumn != null)
				CurrentColumn.IsVisible = false;
		}

		public void Show()
		{
			if (CurrentColumn != null)
				CurrentColumn.IsVisible = true;
		}

		public void OK()
		{
			for (var i = 0; i < Columns.Count; i++) {
				var item = Columns[i];
				item.Column.DisplayIndex = i;
				item.Column.Visibility = item.IsVisible ? Visibility.Visible : Visibility.Collapsed;
				if (item.PixelWidth > 0 && item.PixelWidth != item.Column.ActualWidth)
					item.Column.Width = new DataGridLength(item.PixelWidth);
			}
			WasCancelled = false;
			TryClose();
		}

		private void Move(int offset)
		{
			var item = CurrentColumn;
			var index = Columns.IndexOf(item);
			if (item == null || index + offset < 0 || index + offset >= Columns.Count)
				return;
			Columns.Move(index, index + offset);
			CurrentColumn = item;
		}

		// A column as it is being set: hidden columns are shown in a normal font, visible ones in bold.
		public class ColumnItem : BaseNotify
		{
			private bool isVisible;
			private double pixelWidth;

			public ColumnItem(DataGridColumn column)
			{
				Column = column;
				isVisible = column.Visibility == Visibility.Visible;
				pixelWidth = column.ActualWidth;
			}

			public DataGridColumn Column { get; }

			public bool IsVisible
			{
				get => isVisible;
				set {
					if (OnPropertyChanged(ref isVisible, value))
						OnPropertyChanged(nameof(FontWeight));
				}
			}

			public double PixelWidth
			{
				get => pixelWidth;
				set => OnPropertyChanged(ref pixelWidth, value);
			}

			public FontWeight FontWeight => IsVisible ? FontWeights.Bold : FontWeights.Normal;
		}
	}
}
