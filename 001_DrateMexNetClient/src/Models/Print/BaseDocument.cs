using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Base of the printed documents: a subclass fills the FlowDocument doc in BuildDoc with the
	/// helpers below (headers, text blocks, tables of PrintColumn with ColumnGroup header rows).
	/// Build runs BuildDoc once; GetPaginator pages the result with the running header and footer
	/// of GetHeader and GetFooter. Widths and sizes are device-independent units (1/96 inch).
	/// </summary>
	public abstract class BaseDocument : IFixedDocumentBuilder
	{
		// A4 in the units the documents lay out with; Landscape swaps the sides.
		private static readonly Size PortraitPageSize = new Size(756, 1069);

		protected FlowDocument doc = new FlowDocument();
		private bool built;
		private bool wrapped;

		protected Style BlockStyle;
		protected Style HeaderStyle;
		protected Style TableHeaderStyle;
		protected Style CellStyle;
		protected Style TableStyle;

		protected BaseDocument()
		{
			Configure();
		}

		public string Name { get; set; }

		/// <summary>
		/// The document's own print settings object, shown to the user before printing.
		/// </summary>
		public object Settings { get; set; }

		public bool PrintHeader { get; set; }
		public bool PrintFooter { get; set; }

		protected abstract void BuildDoc();

		/// <summary>
		/// The filled document; BuildDoc runs on the first call only.
		/// </summary>
		public FlowDocument Build()
		{
			if (!built) {
				built = true;
				BuildDoc();
			}
			var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
			// One column across the whole printable width.
			doc.ColumnWidth = paginator.PageSize.Width;
			return doc;
		}

		/// <summary>
		/// Pages of the built document framed by WrapDocumentPaginator.Margins, where the header
		/// and footer are drawn; the pages keep the document's page size.
		/// </summary>
		public DocumentPaginator GetPaginator()
		{
			Build();
			var paginator = new WrapDocumentPaginator(((IDocumentPaginatorSource)doc).DocumentPaginator, this);
			if (!wrapped) {
				wrapped = true;
				// The inner page shrinks by the margins, so the framed page keeps the document's size.
				paginator.PageSize = ((IDocumentPaginatorSource)doc).DocumentPaginator.PageSize;
				doc.ColumnWidth = ((IDocumentPaginatorSource)doc).DocumentPaginator.PageSize.Width;
			}
			return paginator;
		}

		/// <summary>
		/// The pages of GetPaginator laid out for the printer's page, one FixedPage each, for printing
		/// and preview.
		/// </summary>
		public FixedDocument Build(Size pageSize)
		{
			var paginator = GetPaginator();
			paginator.PageSize = pageSize;
			paginator.ComputePageCount();
			var result = new FixedDocument();
			for (var i = 0; i < paginator.PageCount; i++) {
				var page = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };
				page.Children.Add(new System.Windows.Shapes.Rectangle {
					Width = pageSize.Width,
					Height = pageSize.Height,
					Fill = new VisualBrush(paginator.GetPage(i).Visual) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
				});
				result.Pages.Add(new PageContent { Child = page });
			}
			return result;
		}

		/// <summary>
		/// Default look and page of doc: A4 portrait, one column, header and footer on. Also called
		/// by a subclass that replaces doc.
		/// </summary>
		protected void Configure()
		{
			doc.FontFamily = new FontFamily("Arial");
			doc.FontSize = 12;
			doc.PagePadding = new Thickness(29);
			doc.ColumnGap = 0;
			((IDocumentPaginatorSource)doc).DocumentPaginator.PageSize = PortraitPageSize;
			PrintHeader = true;
			PrintFooter = true;

			BlockStyle = new Style(typeof(Paragraph));
			BlockStyle.Setters.Add(new Setter(TextElement.FontSizeProperty, 12d));
			BlockStyle.Setters.Add(new Setter(System.Windows.Documents.Block.MarginProperty, new Thickness(0, 3, 0, 3)));

			HeaderStyle = new Style(typeof(Run));
			HeaderStyle.Setters.Add(new Setter(TextElement.FontSizeProperty, 16d));
			HeaderStyle.Setters.Add(new Setter(TextElement.FontWeightProperty, FontWeights.Bold));

			TableStyle = new Style(typeof(Table));
			TableStyle.Setters.Add(new Setter(Table.CellSpacingProperty, 0d));
			TableStyle.Setters.Add(new Setter(System.Windows.Documents.Block.BorderBrushProperty, Brushes.Black));
			TableStyle.Setters.Add(new Setter(System.Windows.Documents.Block.BorderThicknessProperty, new Thickness(1, 1, 0, 0)));

			CellStyle = new Style(typeof(TableCell));
			CellStyle.Setters.Add(new Setter(TextElement.FontSizeProperty, 12d));
			CellStyle.Setters.Add(new Setter(TableCell.BorderBrushProperty, Brushes.Black));
			CellStyle.Setters.Add(new Setter(TableCell.BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
			CellStyle.Setters.Add(new Setter(TableCell.PaddingProperty, new Thickness(2, 1, 2, 1)));

			TableHeaderStyle = new Style(typeof(TableCell), CellStyle);
			TableHeaderStyle.Setters.Add(new Setter(TextElement.FontWeightProperty, FontWeights.Bold));
			TableHeaderStyle.Setters.Add(new Setter(TableCell.TextAlignmentProperty, TextAlignment.Center));
		}

		/// <summary>
		/// Turns the page so that it is wider than high.
		/// </summary>
		protected void Landscape()
		{
			var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
			var size = paginator.PageSize;
			if (size.Width < size.Height)
				paginator.PageSize = new Size(size.Height, size.Width);
		}

		/// <summary>
		/// Running page header; page is zero-based. Null prints none.
		/// </summary>
		public virtual FrameworkContentElement GetHeader(int page, int pageCount)
		{
			return GetHeaderTemplate();
		}

		/// <summary>
		/// Running page footer; page is zero-based. Null prints none.
		/// </summary>
		public virtual FrameworkContentElement GetFooter(int page, int pageCount)
		{
			return new Paragraph(new Run($"страница {page + 1} из {pageCount}")) {
				FontFamily = new FontFamily("Arial"),
				FontSize = 8
			};
		}

		/// <summary>
		/// The default page header: a two-column table with one row group, the program on the left
		/// and the print time on the right.
		/// </summary>
		protected FrameworkContentElement GetHeaderTemplate()
		{
			var table = new Table {
				FontFamily = new FontFamily("Arial"),
				FontSize = 8,
				CellSpacing = 0
			};
			table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
			table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
			table.RowGroups.Add(new TableRowGroup {
				Rows = {
					new TableRow {
						Cells = {
							new TableCell(new Paragraph(new Run("Сформировано в DrateMex.Net"))),
							new TableCell(new Paragraph(new Run($"время печати {DateTime.Now:dd.MM.yyyy HH:mm}"))) {
								TextAlignment = TextAlignment.Right
							}
						}
					}
				}
			});
			return table;
		}

		/// <summary>
		/// Adds a heading paragraph (its run styled by HeaderStyle).
		/// </summary>
		public virtual Paragraph Header(string text)
		{
			var paragraph = new Paragraph(new Run(text) { Style = HeaderStyle });
			doc.Blocks.Add(paragraph);
			return paragraph;
		}

		/// <summary>
		/// Adds a text paragraph styled by style, or BlockStyle.
		/// </summary>
		protected virtual Paragraph Block(string text, Style style = null)
		{
			var paragraph = new Paragraph(new Run(text)) { Style = style ?? BlockStyle };
			doc.Blocks.Add(paragraph);
			return paragraph;
		}

		protected Paragraph Block(Inline[] inlines)
		{
			var paragraph = new Paragraph { Style = BlockStyle };
			paragraph.Inlines.AddRange(inlines);
			doc.Blocks.Add(paragraph);
			return paragraph;
		}

		/// <summary>
		/// Adds a table: the header rows, then one row per item of rows (values in column order).
		/// </summary>
		protected Table BuildTable(IEnumerable<object[]> rows, PrintColumn[] columns, ColumnGroup[] groups = null)
		{
			var table = BuildTableHeader(columns, groups);
			BuildRows(rows, columns, table);
			doc.Blocks.Add(table);
			return table;
		}

		/// <summary>
		/// A table (not yet added to doc) holding the header rows in RowGroups[0]. A grouped column
		/// gets its name under the group's name; the other columns span both header rows.
		/// </summary>
		protected Table BuildTableHeader(PrintColumn[] columns, ColumnGroup[] groups = null)
		{
			var table = CreateTable(columns);
			var rowGroup = table.RowGroups[0];
			groups = groups ?? new ColumnGroup[0];
			if (groups.Length == 0) {
				var row = new TableRow();
				foreach (var column in columns)
					row.Cells.Add(Th(column.Name, 1, column.ColSpan, column.HeaderStyle));
				rowGroup.Rows.Add(row);
				return table;
			}

			var top = new TableRow();
			var bottom = new TableRow();
			for (var i = 0; i < columns.Length; i++) {
				var group = groups.FirstOrDefault(x => x.First <= i && i <= x.Last);
				if (group == null) {
					top.Cells.Add(Th(columns[i].Name, 2, columns[i].ColSpan, columns[i].HeaderStyle));
					continue;
				}
				if (group.First == i) {
					var span = columns.Skip(group.First).Take(group.Last - group.First + 1).Sum(x => x.ColSpan);
					top.Cells.Add(Th(group.Name, 1, span));
				}
				bottom.Cells.Add(Th(columns[i].Name, 1, columns[i].ColSpan, columns[i].HeaderStyle));
			}
			rowGroup.Rows.Add(top);
			rowGroup.Rows.Add(bottom);
			return table;
		}

		protected void BuildRows(IEnumerable<object[]> rows, PrintColumn[] columns, Table table)
		{
			var rowGroup = table.RowGroups[0];
			foreach (var row in rows)
				BuildRow(rowGroup, columns, row);
		}

		protected TableRow BuildRow(TableRowGroup rowGroup, PrintColumn[] columns, params object[] values)
		{
			var row = new TableRow();
			for (var i = 0; i < values.Length; i++) {
				var column = i < columns.Length ? columns[i] : null;
				row.Cells.Add(Cell(values[i], column?.ColSpan ?? 0, column?.CellStyle));
			}
			rowGroup.Rows.Add(row);
			return row;
		}

		/// <summary>
		/// Adds a group to table: a bold row with header across all columns, then its rows.
		/// </summary>
		protected Table BuildGroups(string header, IEnumerable<object[]> rows, PrintColumn[] columns, Table table)
		{
			var rowGroup = table.RowGroups[0];
			var cell = Cell(header, columns.Sum(x => x.ColSpan));
			cell.FontWeight = FontWeights.Bold;
			rowGroup.Rows.Add(new TableRow { Cells = { cell } });
			BuildRows(rows, columns, table);
			return table;
		}

		/// <summary>
		/// A body cell styled by style, or CellStyle; numbers are right-aligned and rounded to
		/// kopecks, dates print as dates, null prints empty.
		/// </summary>
		protected TableCell Cell(object value, int colSpan = 0, Style style = null)
		{
			var cell = new TableCell(new Paragraph(new Run(Format(value)))) { Style = style ?? CellStyle };
			if (colSpan > 1)
				cell.ColumnSpan = colSpan;
			if (IsNumber(value))
				cell.TextAlignment = TextAlignment.Right;
			return cell;
		}

		/// <summary>
		/// A header cell styled by style, or TableHeaderStyle.
		/// </summary>
		protected TableCell Th(string text, int rowSpan = 1, int colSpan = 1, Style style = null)
		{
			var cell = new TableCell(new Paragraph(new Run(text))) { Style = style ?? TableHeaderStyle };
			if (rowSpan > 1)
				cell.RowSpan = rowSpan;
			if (colSpan > 1)
				cell.ColumnSpan = colSpan;
			return cell;
		}

		/// <summary>
		/// An empty table styled by TableStyle with one table column per printed column (ColSpan
		/// columns sharing its width) and one row group.
		/// </summary>
		protected Table CreateTable(PrintColumn[] columns)
		{
			var table = new Table { Style = TableStyle };
			foreach (var column in columns) {
				var span = Math.Max(column.ColSpan, 1);
				for (var i = 0; i < span; i++)
					table.Columns.Add(new TableColumn { Width = new GridLength((double)column.Width / span) });
			}
			table.RowGroups.Add(new TableRowGroup());
			return table;
		}

		/// <summary>
		/// Scales the column widths so that together they fill the printable width of the page.
		/// </summary>
		protected void NotmalizeWidth(PrintColumn[] columns)
		{
			var total = columns.Sum(x => x.Width);
			if (total <= 0)
				return;
			var pageWidth = ((IDocumentPaginatorSource)doc).DocumentPaginator.PageSize.Width
				- doc.PagePadding.Left - doc.PagePadding.Right;
			var factor = pageWidth / total;
			foreach (var column in columns)
				column.Width = (int)(column.Width * factor);
		}

		private static bool IsNumber(object value)
		{
			return value is decimal || value is double || value is float
				|| value is int || value is uint || value is long || value is ulong || value is short || value is ushort;
		}

		private static string Format(object value)
		{
			switch (value) {
				case null:
					return "";
				case decimal d:
					return Math.Round(d, 2).ToString();
				case double d:
					return Math.Round(d, 2).ToString();
				case float f:
					return Math.Round(f, 2).ToString();
				case DateTime date:
					return date.TimeOfDay == TimeSpan.Zero ? date.ToShortDateString() : date.ToString("g");
				case bool b:
					return b ? "Да" : "Нет";
				default:
					return value.ToString();
			}
		}
	}
}
