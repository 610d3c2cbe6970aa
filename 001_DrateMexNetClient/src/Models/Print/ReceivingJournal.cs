/*
 * Builds the acceptance-control journal for a date range in two forms from the same waybill list:
 * an NPOI .xls workbook through Excel, and a WPF flow document through the BuildDoc override. Both
 * forms share GetColumns, GetRows and GetName, so the 19 columns, the single row per waybill of
 * document type Waybill, and the title match in print and in the spreadsheet. Each form lays out
 * its own three-level header, and that header must keep the column order of GetColumns and
 * GetRows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using NPOI.HSSF.UserModel;
using NPOI.SS.Util;

namespace DrateMex.Net.Client.Models.Print
{
	public class ReceivingJournal : BaseDocument, IExcelDocuemnt
	{
		public IList<Waybill> Waybills;
		/// <summary>
		/// Begin and End only appear in the title. Rows are not filtered by them here, only by
		/// document type in GetRows.
		/// </summary>
		public DateTime Begin;
		public DateTime End;

		public ReceivingJournal(DateTime begin, DateTime end, IList<Waybill> waybills)
		{
			Begin = begin;
			End = end;
			Waybills = waybills;
		}

		/// <summary>
		/// Writes rows 1–3 as a grouped header and merges its cells. It then appends the data rows
		/// from row 4, recentres the result columns, and sets row heights and column widths. The
		/// title goes in through WriteHeader with the column count.
		/// </summary>
		public HSSFWorkbook Excel()
		{
			var columns = GetColumns();
			var book = new HSSFWorkbook();
			var sheet = book.CreateSheet("Экспорт");
			// Starts at 1 so that row 0 stays free. The three header rows take indices 1, 2 and 3,
			// and data starts at 4.
			var rowIndex = 1;
			var headerStyle = ExcelExporter.CreateHeaderStyle(book);
			headerStyle.WrapText = true;
			headerStyle.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;
			headerStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;

			var row = sheet.CreateRow(rowIndex++);
			row.Cell(0, "Дата приемного акта", headerStyle);
			row.Cell(1, "Накладная №", headerStyle);
			row.Cell(2, "Поставщик", headerStyle);
			row.Cell(3, "Число позиций", headerStyle);
			row.Cell(4, "Результат приемочного контроля", headerStyle);
			row.Cell(10, "Наличие информации об изъятии или приостановлении обращения", headerStyle);
			row.Cell(11, "Номер и дата акта о выявленном несоответствии поступившего товара", headerStyle);
			row.Cell(12, "Недовоз", headerStyle);
			row.Cell(13, "Излишки", headerStyle);
			row.Cell(14, "Бой", headerStyle);
			row.Cell(15, "Серийное несоответствие", headerStyle);
			row.Cell(16, "Брак", headerStyle);
			row.Cell(17, "Принятые меры", headerStyle);
			row.Cell(18, "Подпись уполномоченного лица", headerStyle);

			row = sheet.CreateRow(rowIndex++);
			row.Cell(4, "Визуальный осмотр", headerStyle);
			row.Cell(6, "Соответствие товара сопроводительным документам", headerStyle);
			row.Cell(8, "Полнота комплекта сопроводительных документов", headerStyle);

			row = sheet.CreateRow(rowIndex++);
			row.Cell(4, "соответствует", headerStyle);
			row.Cell(5, "не соответствует", headerStyle);
			row.Cell(6, "соответствует", headerStyle);
			row.Cell(7, "не соответствует", headerStyle);
			row.Cell(8, "соответствует", headerStyle);
			row.Cell(9, "не соответствует", headerStyle);

			// CellRangeAddress takes first row, last row, first column, last column. Columns 0–3
			// and 10–18 span all three header rows, and columns 4–9 share one group cell in row 1.
			// Row 2 pairs them as 4–5, 6–7 and 8–9 over the six leaf cells of row 3.
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 0, 0));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 1, 1));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 2, 2));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 3, 3));
			sheet.AddMergedRegion(new CellRangeAddress(1, 1, 4, 9));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 10, 10));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 11, 11));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 12, 12));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 13, 13));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 14, 14));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 15, 15));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 16, 16));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 17, 17));
			sheet.AddMergedRegion(new CellRangeAddress(1, 3, 18, 18));
			sheet.AddMergedRegion(new CellRangeAddress(2, 2, 4, 5));
			sheet.AddMergedRegion(new CellRangeAddress(2, 2, 6, 7));
			sheet.AddMergedRegion(new CellRangeAddress(2, 2, 8, 9));
			//стиль для ячеек данных
			var dataStyle = ExcelExporter.CreateDataStyle(book);
			var rows = GetRows();
			// WriteRows starts at rowIndex, which is 4 here, and its result bounds the restyling
			// loop below.
			var lastUsedRowIndex = ExcelExporter.WriteRows(sheet, rows, rowIndex, dataStyle);
			var centerStyle = ExcelExporter.CreateDataStyle(book);
			centerStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;

			// Gives columns 4 to 17 (j < 18) a centred copy of the data style. Date, number,
			// supplier, the count in column 3 and the signature in column 18 keep the plain data
			// style.
			for (var i = rowIndex; i < lastUsedRowIndex; i++) {
				var r = sheet.GetRow(i);
				for (var j = 4; j < 18; j++) {
					r.GetCell(j).CellStyle = centerStyle;
				}
			}
			ExcelBuilder.WriteHeader(sheet, GetName(), columns.Length);
			// NPOI row heights are in twips, so 768 is 38.4 points for each of the three wrapped
			// header rows.
			sheet.GetRow(1).Height = 768;
			sheet.GetRow(2).Height = 768;
			sheet.GetRow(3).Height = 768;
			// Widths are in 1/256 of a character, so 2560 is 10 characters, 2048 is 8, and 7680
			// gives the supplier column 30.
			sheet.SetColumnWidth(0, 2560);
			sheet.SetColumnWidth(1, 3584);
			sheet.SetColumnWidth(2, 7680);
			sheet.SetColumnWidth(3, 2560);
			sheet.SetColumnWidth(4, 2560);
			sheet.SetColumnWidth(5, 2560);
			sheet.SetColumnWidth(6, 2560);
			sheet.SetColumnWidth(7, 2560);
			sheet.SetColumnWidth(8, 2560);
			sheet.SetColumnWidth(9, 2560);
			sheet.SetColumnWidth(10, 3072);
			sheet.SetColumnWidth(11, 3072);
			sheet.SetColumnWidth(12, 2048);
			sheet.SetColumnWidth(13, 2048);
			sheet.SetColumnWidth(14, 2048);
			sheet.SetColumnWidth(15, 2048);
			sheet.SetColumnWidth(16, 2048);
			sheet.SetColumnWidth(17, 2048);
			sheet.SetColumnWidth(18, 3072);
			return book;
		}

		/// <summary>
		/// Sets landscape orientation and the table styles. It then builds a table with the same
		/// three header rows as the Excel sheet, plus a row numbering the columns 1 to 19, followed
		/// by the data rows.
		/// </summary>
		protected override void BuildDoc()
		{
			Landscape();
			// The table draws only its top and left borders and each cell only its bottom and
			// right. Neighbouring cells therefore share one line instead of doubling it.
			TableStyle = new Style(typeof(Table)) {
				Setters = {
					new Setter(TextElement.FontSizeProperty, 11d),
					new Setter(Table.CellSpacingProperty, 0d),
					new Setter(System.Windows.Documents.Block.BorderBrushProperty, Brushes.Black),
					new Setter(System.Windows.Documents.Block.BorderThicknessProperty, new Thickness(1, 1, 0, 0))
				}
			};
			CellStyle = new Style(typeof(TableCell)) {
				Setters = {
					new Setter(TableCell.BorderBrushProperty, Brushes.Black),
					new Setter(TableCell.TextAlignmentProperty, TextAlignment.Center),
					new Setter(TableCell.BorderThicknessProperty, new Thickness(0, 0, 1, 1)),
					new Setter(TableCell.PaddingProperty, new Thickness(2, 1, 2, 1))
				}
			};
			var header = Header(GetName());
			header.TextAlignment = TextAlignment.Center;
			var columns = GetColumns();
			NotmalizeWidth(columns);
			var rows = GetRows();

			var table = CreateTable(columns);
			var group = table.RowGroups[0];

			// Four plus nine cells span three rows, and the group cell covers the six result
			// columns, so this row lays out all 19 columns.
			var row = new TableRow();
			row.Cells.Add(Th("Дата приемного акта", rowSpan: 3));
			row.Cells.Add(Th("Накладная №", rowSpan: 3));
			row.Cells.Add(Th("Поставщик", rowSpan: 3));
			row.Cells.Add(Th("Число позиций", rowSpan: 3));
			row.Cells.Add(Th("Результат приемочного контроля", 1, 6));
			row.Cells.Add(Th("Наличие информации об изъятии или приостановлении обращения", rowSpan: 3));
			row.Cells.Add(Th("Номер и дата акта о выявленном несоответствии поступившего товара", rowSpan: 3));
			row.Cells.Add(Th("Недовоз", rowSpan: 3));
			row.Cells.Add(Th("Излишки", rowSpan: 3));
			row.Cells.Add(Th("Бой", rowSpan: 3));
			row.Cells.Add(Th("Серийное несоответствие", rowSpan: 3));
			row.Cells.Add(Th("Брак", rowSpan: 3));
			row.Cells.Add(Th("Принятые меры", rowSpan: 3));
			row.Cells.Add(Th("Подпись уполномоченного лица", rowSpan: 3));
			group.Rows.Add(row);

			// Only three cells are added because the cells spanning three rows already fill the
			// other positions. The pairs sit over columns 4–5, 6–7 and 8–9.
			row = new TableRow();
			row.Cells.Add(Th("Визуальный осмотр", colSpan: 2));
			row.Cells.Add(Th("Соответствие товара сопроводительным документам", colSpan: 2, style: TableHeaderStyle));
			row.Cells.Add(Th("Полнота комплекта сопроводительных документов", colSpan: 2, style: TableHeaderStyle));
			group.Rows.Add(row);

			row = new TableRow();
			row.Cells.Add(Th("соответствует"));
			row.Cells.Add(Th("не соответствует"));
			row.Cells.Add(Th("соответствует"));
			row.Cells.Add(Th("не соответствует"));
			row.Cells.Add(Th("соответствует"));
			row.Cells.Add(Th("не соответствует"));
			group.Rows.Add(row);

			// Adds one number per entry of GetColumns, so adding a column extends this row as
			// well.
			row = new TableRow();
			for (var i = 0; i < columns.Length; i++) {
				row.Cells.Add(Th((i + 1).ToString()));
			}
			group.Rows.Add(row);


			BuildRows(rows, columns, table);
			doc.Blocks.Add(table);
		}

		private string GetName()
		{
			return $"Журнал результатов приемочного контроля с {Begin:d} по {End:d}";
		}

		/// <summary>
		/// This is a lazy query, evaluated separately by Excel and by BuildDoc. It keeps only
		/// waybills of DocType.Waybill and fills columns 4–17 with dash strings and column 18 with
		/// an empty string, so only date, number, supplier and line count come from the data. Each
		/// array must hold 19 values in GetColumns order.
		/// </summary>
		private IEnumerable<object[]> GetRows()
		{
			return Waybills.Where(x => x.DocType == DocType.Waybill)
				.Select((o, i) => new object[] {
					o.DocumentDate.ToShortDateString(),
					o.ProviderDocumentId,
					o.SupplierName,
					o.LinesCount,
					" -",
					" -",
					" -",
					" -",
					" -",
					" -",
					" -",
					" -",
					" -",
					" -",
					" - ",
					" - ",
					" - ",
					" - ",
					""
				});
		}

		/// <summary>
		/// Returns nineteen columns whose order must match GetRows and both header layouts. These
		/// widths feed the printed table after NotmalizeWidth, while the Excel sheet sets its own
		/// widths.
		/// </summary>
		private static PrintColumn[] GetColumns()
		{
			return new[] {
				new PrintColumn("Дата приемного акта", 55, 1),
				new PrintColumn("Накладная №", 80, 1),
				new PrintColumn("Поставщик", 160, 1),
				new PrintColumn("Число позиций", 40, 1),
				new PrintColumn("соответствует", 50, 1),
				new PrintColumn("не соответствует", 50, 1),
				new PrintColumn("соответствует", 50, 1),
				new PrintColumn("не соответствует", 50, 1),
				new PrintColumn("соответствует", 50, 1),
				new PrintColumn("не соответствует", 50, 1),
				new PrintColumn("Наличие информации об изъятии или приостановлении обращения", 50, 1),
				new PrintColumn("Номер и дата акта о выявленном несоответствии поступившего товара", 50, 1),
				new PrintColumn("Недовоз", 50, 1),
				new PrintColumn("Излишки", 50, 1),
				new PrintColumn("Бой", 50, 1),
				new PrintColumn("Серийное несоответствие", 50, 1),
				new PrintColumn("Брак", 50, 1),
				new PrintColumn("Принятые меры", 50, 1),
				new PrintColumn("Подпись уполномоченного лица", 80, 1)
			};
		}
	}
}
