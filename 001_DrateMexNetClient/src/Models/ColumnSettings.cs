using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Helpers;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// The saved state of one grid column: its place, width and visibility. Name is the header,
	/// Code the bound property.
	/// </summary>
	public class ColumnSettings
	{
		private Visibility visible;
		private DataGridLength width;

		public ColumnSettings()
		{
		}

		public ColumnSettings(DataGrid grid, DataGridColumn column, int index)
		{
			Name = DataGridHelper.GetHeader(column);
			Code = ((column as DataGridBoundColumn)?.Binding as Binding)?.Path?.Path;
			Index = index;
			DisplayIndex = column.DisplayIndex;
			visible = column.Visibility;
			width = column.Width;
			PixelWidth = column.ActualWidth;
		}

		public string Name { get; set; }
		public string Code { get; set; }
		public int Index { get; set; }
		public int DisplayIndex { get; set; }
		public double PixelWidth { get; set; }

		public Visibility Visible
		{
			get => visible;
			set {
				IsDirty |= visible != value;
				visible = value;
			}
		}

		[JsonIgnore]
		public bool IsVisible
		{
			get => Visible == Visibility.Visible;
			set => Visible = value ? Visibility.Visible : Visibility.Collapsed;
		}

		public DataGridLength Width
		{
			get => width;
			set {
				IsDirty |= width != value;
				width = value;
			}
		}

		// Changed since it was read from the column.
		[JsonIgnore]
		public bool IsDirty { get; set; }

		// Puts the settings back on the column with the same header.
		public void Restore(DataGrid grid, System.Collections.Generic.IEnumerable<DataGridColumn> columns)
		{
			var column = columns.FirstOrDefault(x => DataGridHelper.GetHeader(x) == Name);
			if (column == null)
				return;
			column.Visibility = Visible;
			column.Width = Width;
			if (DisplayIndex >= 0 && DisplayIndex < grid.Columns.Count)
				column.DisplayIndex = DisplayIndex;
			IsDirty = false;
		}
	}
}
