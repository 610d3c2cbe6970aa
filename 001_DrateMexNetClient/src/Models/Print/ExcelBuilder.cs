/*
 * Builds a single-sheet legacy .xls workbook and tracks the next free row in ActiveRow, so that a
 * title, text blocks and tables stack down the sheet in call order. The header cell style and the
 * data cell style are created once in the constructor and reused for every table. Columns and
 * Groups must be set before WriteTable, which hands header and row writing to ExcelExporter.
 */
using System.Collections.Generic;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace DrateMex.Net.Client.Models.Print
{
	public class ExcelBuilder
	{
		public ICellStyle TableHeaderStyle;
		public ICellStyle TableCellStyle;
		public ColumnGroup[][] Groups;
		public PrintColumn[] Columns;
		public HSSFWorkbook book;
		public ISheet sheet;
		public int ActiveRow;

		public ExcelBuilder()
		{
			book = new HSSFWorkbook();
			sheet = book.CreateSheet("Экспорт");
			TableHeaderStyle = ExcelExporter.CreateHeaderStyle(book);
			TableCellStyle = ExcelExporter.CreateDataStyle(book);
		}

		public void WriteTable(IEnumerable<object[]> items, int startRow = -1)
		{
			if (startRow < 0)
				startRow = ActiveRow;
			ExcelExporter.WriteHeader(sheet, Columns.Select(x => x.Name).ToArray(), Groups, startRow, TableHeaderStyle);

			// The data rows start below one row of column names and one row for each group level
			// in Groups. ActiveRow then takes whatever WriteRows returns.
			startRow += 1 + Groups.Length;
			ActiveRow = ExcelExporter.WriteRows(sheet, items, startRow,
				TableCellStyle);
		}

		public static void WriteHeader(ISheet sheet, string header, int columnsCount)
		{
			var mnnStyleFont = sheet.Workbook.CreateFont();
			mnnStyleFont.Boldweight = (short) FontBoldWeight.Bold;
			mnnStyleFont.FontHeightInPoints = 12;
			var mnnStyle = sheet.Workbook.CreateCellStyle();
			mnnStyle.Alignment = HorizontalAlignment.Center;
			mnnStyle.VerticalAlignment = VerticalAlignment.Center;
			mnnStyle.SetFont(mnnStyleFont);
			// The title always goes in row 0, merged across columns 0 to columnsCount - 1, no
			// matter where ActiveRow points.
			var mnnTitle = sheet.CreateRow(0).CreateCell(0);
			mnnTitle.SetCellValue(header);
			mnnTitle.CellStyle = mnnStyle;
			sheet.AddMergedRegion(new CellRangeAddress(0, 0, 0, columnsCount - 1));
			// Row height is in twentieths of a point, so 1280 gives a 64-point title row.
			sheet.GetRow(0).Height = 1280;
		}

		public void Block(string value)
		{
			// Each line becomes its own row in column 0, and ActiveRow moves past all of them.
			var lines = value.Split('\n');
			foreach (var line in lines) {
				sheet.CreateRow(ActiveRow++).Cell(0, line);
			}
		}

		internal void Header(string header, int columns)
		{
			// The title is written to row 0 and ActiveRow moves by one, so Header should be called
			// first, while ActiveRow is still 0.
			WriteHeader(sheet, header, columns);
			ActiveRow++;
		}
	}
}
