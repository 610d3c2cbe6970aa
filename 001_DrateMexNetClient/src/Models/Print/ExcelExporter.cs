using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using Caliburn.Micro;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace DrateMex.Net.Client.Models.Print
{
	// Writes tables to NPOI .xls sheets and opens the result.
	public static class ExcelExporter
	{
		public static ICellStyle CreateHeaderStyle(IWorkbook book)
		{
			var style = CreateDataStyle(book);
			var font = book.CreateFont();
			font.Boldweight = (short)FontBoldWeight.Bold;
			style.SetFont(font);
			style.Alignment = HorizontalAlignment.Center;
			return style;
		}

		public static ICellStyle CreateDataStyle(IWorkbook book)
		{
			var style = book.CreateCellStyle();
			style.BorderTop = BorderStyle.Thin;
			style.BorderBottom = BorderStyle.Thin;
			style.BorderLeft = BorderStyle.Thin;
			style.BorderRight = BorderStyle.Thin;
			return style;
		}

		// One row per group level from row on (each group's name merged over its columns), then
		// the names row.
		public static void WriteHeader(ISheet sheet, string[] names, ColumnGroup[][] groups, int row, ICellStyle style)
		{
			foreach (var level in groups ?? new ColumnGroup[0][]) {
				var groupRow = sheet.CreateRow(row);
				for (var i = 0; i < names.Length; i++)
					groupRow.CreateCell(i).CellStyle = style;
				foreach (var group in level) {
					groupRow.GetCell(group.First).SetCellValue(group.Name);
					if (group.Last > group.First)
						sheet.AddMergedRegion(new CellRangeAddress(row, row, group.First, group.Last));
				}
				row++;
			}
			WriteRow(sheet, names, row, style);
		}

		public static void WriteRow(ISheet sheet, object[] values, int row, ICellStyle style = null)
		{
			var sheetRow = sheet.CreateRow(row);
			for (var i = 0; i < values.Length; i++) {
				var cell = SetCellValue(sheetRow, i, values[i]);
				if (style != null)
					cell.CellStyle = style;
			}
		}

		// Every value gets a cell, null ones too; returns the next free row.
		public static int WriteRows(ISheet sheet, IEnumerable<object[]> rows, int row, ICellStyle style = null)
		{
			foreach (var values in rows)
				WriteRow(sheet, values, row++, style);
			return row;
		}

		// A one-sheet book: the headers at startRow, the rows beneath.
		public static HSSFWorkbook ExportTable(string[] headers, IEnumerable<object[]> rows, int startRow)
		{
			var book = new HSSFWorkbook();
			var sheet = book.CreateSheet("Экспорт");
			WriteRow(sheet, headers, startRow, CreateHeaderStyle(book));
			WriteRows(sheet, rows, startRow + 1);
			return book;
		}

		// Saves the book to a new temporary .xls file and opens it.
		public static IResult Export(HSSFWorkbook book)
		{
			var filename = Path.Combine(Path.GetTempPath(), $"Экспорт-{DateTime.Now:yyyyMMdd-HHmmss-fff}.xls");
			using (var file = File.Create(filename))
				book.Write(file);
			return new OpenResult(filename);
		}

		// Creates the cell anew, so a row's cells follow the order of the calls. Numbers are written
		// as numbers, dates as text, null as an empty cell.
		public static ICell SetCellValue(this IRow row, int column, object value)
		{
			var cell = row.CreateCell(column);
			switch (value) {
				case null:
					break;
				case string text:
					cell.SetCellValue(text);
					break;
				case bool flag:
					cell.SetCellValue(flag);
					break;
				case DateTime date:
					cell.SetCellValue(date.TimeOfDay == TimeSpan.Zero ? date.ToShortDateString() : date.ToString("g"));
					break;
				case decimal _:
				case double _:
				case float _:
				case int _:
				case uint _:
				case long _:
				case ulong _:
				case short _:
				case ushort _:
				case byte _:
					cell.SetCellValue(Convert.ToDouble(value));
					break;
				default:
					cell.SetCellValue(value.ToString());
					break;
			}
			return cell;
		}

		// "Header: " of the grouped columns, to put before a group's name, e.g. "Адрес: ".
		public static string GetGridGroupText(DataGrid grid)
		{
			var headers = grid.Items.GroupDescriptions.OfType<PropertyGroupDescription>()
				.Select(x => grid.Columns.OfType<DataGridBoundColumn>()
					.FirstOrDefault(c => (c.Binding as Binding)?.Path?.Path == x.PropertyName))
				.Where(x => x != null)
				.Select(x => DataGridHelper.GetHeader(x))
				.ToArray();
			return headers.Length == 0 ? "" : string.Join(", ", headers) + ": ";
		}
	}
}
