/*
 * Prints the visible bound columns of a WPF DataGrid as a FlowDocument table under a bold, centred
 * title. It switches to landscape when the on-screen column widths exceed the page width. It then
 * scales every column so their sum matches the usable page width. Grouped grids get one group
 * block per group, headed by the grid's group text plus the group name; other grids get a flat
 * table. If the grid is a DataGrid2 with a Total grid, its rows are appended to the table's first
 * row group in header style.
 */
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using DrateMex.Net.Client.Helpers;
using Common.Tools;
using DataGrid = System.Windows.Controls.DataGrid;
using Paragraph = System.Windows.Documents.Paragraph;
using Section = System.Windows.Documents.Section;
using Table = System.Windows.Documents.Table;
using TableCell = System.Windows.Documents.TableCell;
using TableRow = System.Windows.Documents.TableRow;
using TableRowGroup = System.Windows.Documents.TableRowGroup;

namespace DrateMex.Net.Client.Models.Print
{
	public class TableDoc : BaseDocument
	{
		protected Table table;
		string name;
		private DataGrid grid;

		public TableDoc(string name, DataGrid grid)
		{
			this.name = name;
			this.grid = grid;
		}

		protected override void BuildDoc()
		{
			var items = grid.Items;
			var columns = GridHelper.VisibleColumns(grid);
			if (columns.Length == 0) {
				// With no visible columns nothing is added, not even the title.
				return;
			}

			//из-за ландшафтной ориентации пейдж сайз будет шире чем колонки
			var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
			var width = columns.Sum(x => x.ActualWidth);
			if (width > paginator.PageSize.Width)
				Landscape();

			// The scale is usable page width over total screen width, so 700 usable over 1400 of
			// columns gives 0.5 and a 200-wide column prints 100 wide.
			var normal = (paginator.PageSize.Width - doc.PagePadding.Left - doc.PagePadding.Right) /
				columns.Sum(x => x.ActualWidth);

			var printColumns = columns.Select(x => CreateHeaderPrintColumn(x, normal)).ToArray();

			doc.Blocks.Add(new Paragraph(new Run(name)) {
					FontWeight = FontWeights.Bold,
					FontSize = 16,
					TextAlignment = TextAlignment.Center
			});

			table = null;

			if (grid.IsGrouping) {
				var text = ExcelExporter.GetGridGroupText(grid);
				// The header is built once, and each BuildGroups call receives the table and
				// returns it, so all groups share one table.
				table = BuildTableHeader(printColumns, null);

				foreach (var group in grid.Items.Groups) {
					var header = text + Util.GetValue(@group, "Name").ToString();
					var items1 = (System.Collections.ObjectModel.ReadOnlyObservableCollection<object>)Util.GetValue(@group, "Items");
					var data = items1.OfType<object>()
						.Select(x => columns.Select(c => c.Binding == null ? null : Util.GetValue(x, ((Binding)c.Binding).Path.Path)).ToArray());
					table = BuildGroups(header, data, printColumns, table);
				}
				doc.Blocks.Add(table);
			}
			else {
				var data = items.OfType<object>()
					.Select(x => columns.Select(c => {
						if (c.Binding == null)
							return null;
						return Util.GetValue(x, ((Binding)c.Binding).Path.Path);
					}).ToArray());
				table = BuildTable(data, printColumns, null);
			}

			var dataGrid = grid as Controls.DataGrid2;
			if (dataGrid?.Total != null) {
				var total = dataGrid.Total;
				var totalColumns = GridHelper.VisibleColumns(total);
				// Totals go into the first row group after the rows already there.
				var rowGroup = table.RowGroups[0];
				foreach (var item in total.Items) {
					var row = new TableRow();
					rowGroup.Rows.Add(row);
					// The Total grid's own visible columns are walked, and unbound ones get an
					// empty styled cell so the remaining cells keep their positions.
					for (var i = 0; i < totalColumns.Length; i++) {
						if (totalColumns[i].Binding != null) {
							var path = ((Binding)totalColumns[i].Binding).Path.Path;
							row.Cells.Add(Cell(Util.GetValue(item, path), 0, TableHeaderStyle));
						}
						else {
							row.Cells.Add(new TableCell { Style = TableHeaderStyle });
						}
					}
				}
			}
		}

		protected virtual PrintColumn CreateHeaderPrintColumn(System.Windows.Controls.DataGridBoundColumn column, double normal)
		{
			// Scaled widths are truncated to whole units.
			return new PrintColumn(DataGridHelper.GetHeader(column), (int)(column.ActualWidth * normal), 1);
		}
	}
}
