/*
 * Extension helpers for NPOI rows that create a cell at a column, apply an optional style, set a
 * text or numeric value and return the cell.
 */
using NPOI.SS.UserModel;

namespace DrateMex.Net.Client.Models
{
	public static class ExcelEx
	{
		public static ICell Cell(this IRow row, int column, string value, ICellStyle style = null)
		{
			var cell = row.CreateCell(column);
			cell.CellStyle = style;
			cell.SetCellValue(value);
			return cell;
		}

		public static ICell Cell(this IRow row, int column, double value, ICellStyle style = null)
		{
			var cell = row.CreateCell(column);
			cell.CellStyle = style;
			cell.SetCellValue(value);
			return cell;
		}
	}
}
