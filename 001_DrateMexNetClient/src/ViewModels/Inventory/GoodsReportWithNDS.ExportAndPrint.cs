/*
 * Builds the goods report's outputs from the screen's current state. Export lays out an Excel 97
 * (HSSF) workbook with a signature header block, a 27-column table with one row per entry of Items
 * and sums rounded to two places, and a signature footer, then passes the workbook to
 * ExcelExporter. Print runs TruePrint as a Caliburn coroutine; TruePrint keeps only the waybill
 * settings of the selected addresses and opens a preview of a GoodsReportWithNDSDocument. Export
 * and TruePrint both take the selected entries of Addresses2. ShowEnter and EnterItems open the
 * document behind CurrentItem in the shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using Caliburn.Micro;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public partial class GoodsReportWithNDS : SlimScreen
	{
		/// <summary>
		/// Builds the sheet top to bottom, with a running row index, then returns ExcelExporter's
		/// result for the finished workbook.
		/// </summary>
		public override IResult Export()
		{
			// Update runs before anything reads Items, Addresses2, Begin or End, so the export
			// uses whatever state it leaves.
			Update();

			// The order of these 27 titles must match the order of the values in each content row,
			// because both are written to columns 1 to 27 by position.
			var headers = new string[] {
				"Вид движения/Контрагент/Документ",
				"Стоимость в ценах поставщика",
				"Стоимость без НДС в ценах поставщика",
				"Стоимость без НДС10 в ценах поставщика",
				"Стоимость в ценах поставщика (НДС10)",
				"Стоимость без НДС20 в ценах поставщика",
				"Стоимость в ценах поставщика (НДС20)",
				"Стоимость в складских ценах",
				"Стоимость без НДС в складских ценах",
				"Стоимость без НДС10 в складских ценах",
				"Стоимость в складских ценах (НДС10)",
				"Стоимость без НДС20 в складских ценах",
				"Стоимость в складских ценах (НДС)",
				"Стоимость в фактических ценах",
				"Стоимость без НДС в фактических ценах",
				"Стоимость без НДС10 в фактических ценах",
				"Стоимость в фактических ценах (НДС10)",
				"Стоимость без НДС20 в фактических ценах",
				"Стоимость в фактических ценах (НДС20)",
				"Свободная продажа",
				"Скидка/Накидка, %",
				"Скидка/Накидка, руб",
				"Скидка/Накидка без НДС, руб",
				"Скидка/Накидка без НДС10, руб",
				"Скидка/Накидка (НДС10), руб",
				"Скидка/Накидка без НДС20, руб",
				"Скидка/Накидка (НДС20), руб"
			};

			var book = new HSSFWorkbook();
			//Создаем страницу для нашего документа
			var sheet = book.CreateSheet("Экспорт");
			//Устанавливаем ширину столбца
			sheet.DefaultColumnWidth = 15;
			// Widths are in 1/256 of a character: 700 gives column 0 about 2.7 characters, which
			// makes it a narrow margin; 13000 gives the description column about 50.
			sheet.SetColumnWidth(0, 700);
			sheet.SetColumnWidth(1, 13000);

			//создаем начертание шрифта
			IFont headerFont = book.CreateFont();
			//Толщина.
			headerFont.Boldweight = (short)FontBoldWeight.Bold;

			// Стиль ячейки
			ICellStyle boldHeaderStyle = book.CreateCellStyle();
			// Each style belongs to this workbook and is shared by every cell that uses it, so
			// changing one changes all of them.
			boldHeaderStyle.SetFont(headerFont);

			ICellStyle boldHeaderLeftStyle = book.CreateCellStyle();
			boldHeaderLeftStyle.Alignment = HorizontalAlignment.Center;
			boldHeaderLeftStyle.SetFont(headerFont);

			IFont headingFont = book.CreateFont();
			// FontHeight is in 1/20 of a point, so 400 is a 20-point title font.
			headingFont.FontHeight = 400d;
			headingFont.Boldweight = (short)FontBoldWeight.Bold;

			//создание стиля ячейки поименованы в соответствии с их назначением
			ICellStyle postTopStyle = book.CreateCellStyle();
			postTopStyle.VerticalAlignment = VerticalAlignment.Top;

			ICellStyle textAndCenterStyle = book.CreateCellStyle();
			textAndCenterStyle.Alignment = HorizontalAlignment.Center;
			textAndCenterStyle.VerticalAlignment = VerticalAlignment.Top;

			ICellStyle specAndHeadStyle = book.CreateCellStyle();
			specAndHeadStyle.Alignment = HorizontalAlignment.Center;
			specAndHeadStyle.VerticalAlignment = VerticalAlignment.Bottom;
			specAndHeadStyle.SetFont(headingFont);
			//Первая строка для наименования столбца
			IRow headerRow;
			var rowIndex = 1;
			headerRow = sheet.CreateRow(rowIndex);
			// NPOI's Cells lists only the cells that exist in a row, so Cells[0] below is the
			// first cell created here, not column 0.
			headerRow.SetCellValue(1, "Информационная поддержка Компания 000-0000000");
			headerRow.Cells[0].CellStyle = postTopStyle;
			var rangeAddress = new CellRangeAddress(1, 1, 1, 3);
			sheet.AddMergedRegion(rangeAddress);

			// Only selected addresses reach the header, in the order Addresses2 holds them.
			var addresses = Addresses2.Value
				.Where(x => x.IsSelected)
				.Select(x => x.Item.Name)
				.ToList();
			// Builds one line per address, with a newline and space before every name after the
			// first. For example, "A" and "B" give "A\n B". With no selection the text stays
			// empty. If the first name is empty, the next name starts without a separator.
			var address = "";
			foreach (var item in addresses)
			{
				if (address == "")
				{
					address += item;
				}
				else
				{
					address += "\n " + item;
				}
			}

			headerRow.SetCellValue(4, address);
			// Cells[1] is the second cell created in this row, the one holding the address text.
			headerRow.Cells[1].CellStyle = postTopStyle;
			rangeAddress = new CellRangeAddress(1, 1, 4, 8);
			sheet.AddMergedRegion(rangeAddress);

			// Row heights are in 1/20 of a point: 500 is 25 points, which leaves room for several
			// address lines.
			headerRow.Height = 500;

			headerRow = sheet.CreateRow(2);
			headerRow.SetCellValue(1, "Утверждаю");
			headerRow.Cells[0].CellStyle = boldHeaderStyle;
			// CellRangeAddress takes first row, last row, first column and last column, so this
			// range spans columns 1 to 6 of row 2.
			rangeAddress = new CellRangeAddress(2, 2, 1, 6);
			sheet.AddMergedRegion(rangeAddress);
			headerRow.SetCellValue(7, "Срок представления");
			rangeAddress = new CellRangeAddress(2, 2, 7, 8);
			sheet.AddMergedRegion(rangeAddress);
			headerRow = sheet.CreateRow(3);
			headerRow.SetCellValue(1, "Директор");
			rangeAddress = new CellRangeAddress(3, 3, 1, 6);
			sheet.AddMergedRegion(rangeAddress);
			rangeAddress = new CellRangeAddress(3, 3, 7, 8);
			sheet.AddMergedRegion(rangeAddress);
			headerRow = sheet.CreateRow(4);
			headerRow.SetCellValue(7, "Дата");
			headerRow.Cells[0].CellStyle = textAndCenterStyle;
			// Spans rows 4 and 5, which leaves a two-row box for a date.
			rangeAddress = new CellRangeAddress(4, 5, 7, 8);
			sheet.AddMergedRegion(rangeAddress);
			headerRow = sheet.CreateRow(6);
			headerRow.SetCellValue(1, "Отчет проверил");
			headerRow.Cells[0].CellStyle = boldHeaderStyle;
			rangeAddress = new CellRangeAddress(6, 6, 1, 6);
			sheet.AddMergedRegion(rangeAddress);
			headerRow.SetCellValue(7, "Отчет представлен");
			rangeAddress = new CellRangeAddress(7, 7, 7, 8);
			sheet.AddMergedRegion(rangeAddress);
			headerRow = sheet.CreateRow(8);
			headerRow.SetCellValue(7, "Дата");
			headerRow.Cells[0].CellStyle = textAndCenterStyle;
			rangeAddress = new CellRangeAddress(8, 9, 7, 8);
			sheet.AddMergedRegion(rangeAddress);

			headerRow = sheet.CreateRow(10);
			headerRow.SetCellValue(1, "О Т Ч Е Т");
			headerRow.Cells[0].CellStyle = specAndHeadStyle;
			headerRow.Height = 1000;
			rangeAddress = new CellRangeAddress(10, 10, 1, 8);
			sheet.AddMergedRegion(rangeAddress);

			headerRow = sheet.CreateRow(11);
			headerRow.SetCellValue(1, "о финансово-хозяйственной деятельности");
			headerRow.Cells[0].CellStyle = boldHeaderLeftStyle;
			rangeAddress = new CellRangeAddress(11, 11, 1, 8);
			sheet.AddMergedRegion(rangeAddress);

			headerRow = sheet.CreateRow(12);
			// ToShortDateString uses the current culture, so the date format in the period line
			// follows the user's locale.
			headerRow.SetCellValue(1, "за период с " + Begin.Value.ToShortDateString() + " по " + End.Value.ToShortDateString());
			headerRow.Cells[0].CellStyle = boldHeaderLeftStyle;
			rangeAddress = new CellRangeAddress(12, 12, 1, 8);
			sheet.AddMergedRegion(rangeAddress);


			var headerCS = book.CreateCellStyle();
			headerCS.SetFont(headerFont);
			headerCS.BorderBottom = BorderStyle.Medium;
			headerCS.BorderLeft = BorderStyle.Medium;
			headerCS.BorderTop = BorderStyle.Medium;
			headerCS.BorderRight = BorderStyle.Medium;
			headerCS.WrapText = true;
			headerCS.VerticalAlignment = VerticalAlignment.Top;
			headerCS.Alignment = HorizontalAlignment.Center;

			//Смещено на строку с которой начинаем заполнение
			var i = 15;
			headerRow = sheet.CreateRow(i);
			i++;
			headerRow.Height = 900;
			for (int j = 0; j < headers.Length; j++)
			{
				// Titles shift one column right, so column 0 stays the empty margin.
				headerRow.SetCellValue(j + 1, headers[j]);
				headerRow.Cells[j].CellStyle = headerCS;
			}

			// Each row is an object array of 28 entries: the description, 26 nullable sums rounded
			// to two places (for example, 123.456 becomes 123.46), and the Bold flag last at index
			// 27. Null sums stay null here. The select is lazy, so Items is read while the rows
			// below are written.
			var content = Items.Value.Select((o, i) => new object[] {
				o.Description,
				o.SupplierSum.HasValue ? Math.Round(o.SupplierSum.Value, 2) : o.SupplierSum,
				o.SupplierSumWithOutNDS.HasValue ? Math.Round(o.SupplierSumWithOutNDS.Value, 2) : o.SupplierSumWithOutNDS,
				o.SupplierSumWithOutNDS10.HasValue ? Math.Round(o.SupplierSumWithOutNDS10.Value, 2) : o.SupplierSumWithOutNDS10,
				o.SupplierSumNDS10.HasValue ? Math.Round(o.SupplierSumNDS10.Value, 2) : o.SupplierSumNDS10,
				o.SupplierSumWithOutNDS20.HasValue ? Math.Round(o.SupplierSumWithOutNDS20.Value, 2) : o.SupplierSumWithOutNDS20,
				o.SupplierSumNDS20.HasValue ? Math.Round(o.SupplierSumNDS20.Value, 2) : o.SupplierSumNDS20,
				o.StockSum.HasValue ? Math.Round(o.StockSum.Value, 2) : o.StockSum,
				o.StockSumWithOutNDS.HasValue ? Math.Round(o.StockSumWithOutNDS.Value, 2) : o.StockSumWithOutNDS,
				o.StockSumWithOutNDS10.HasValue ? Math.Round(o.StockSumWithOutNDS10.Value, 2) : o.StockSumWithOutNDS10,
				o.StockSumNDS10.HasValue ? Math.Round(o.StockSumNDS10.Value, 2) : o.StockSumNDS10,
				o.StockSumWithOutNDS20.HasValue ? Math.Round(o.StockSumWithOutNDS20.Value, 2) : o.StockSumWithOutNDS20,
				o.StockSumNDS20.HasValue ? Math.Round(o.StockSumNDS20.Value, 2) : o.StockSumNDS20,
				o.FactSum.HasValue ? Math.Round(o.FactSum.Value, 2) : o.FactSum,
				o.FactSumWithOutNDS.HasValue ? Math.Round(o.FactSumWithOutNDS.Value, 2) : o.FactSumWithOutNDS,
				o.FactSumWithOutNDS10.HasValue ? Math.Round(o.FactSumWithOutNDS10.Value, 2) : o.FactSumWithOutNDS10,
				o.FactSumNDS10.HasValue ? Math.Round(o.FactSumNDS10.Value, 2) : o.FactSumNDS10,
				o.FactSumWithOutNDS20.HasValue ? Math.Round(o.FactSumWithOutNDS20.Value, 2) : o.FactSumWithOutNDS20,
				o.FactSumNDS20.HasValue ? Math.Round(o.FactSumNDS20.Value, 2) : o.FactSumNDS20,
				o.FreeSaleSum.HasValue ? Math.Round(o.FreeSaleSum.Value, 2) : o.FreeSaleSum,
				o.DiscontPercent.HasValue ? Math.Round(o.DiscontPercent.Value, 2) : o.DiscontPercent,
				o.Discont.HasValue ? Math.Round(o.Discont.Value, 2) : o.Discont,
				o.DiscontWithOutNDS.HasValue ? Math.Round(o.DiscontWithOutNDS.Value, 2) : o.DiscontWithOutNDS,
				o.DiscontWithOutNDS10.HasValue ? Math.Round(o.DiscontWithOutNDS10.Value, 2) : o.DiscontWithOutNDS10,
				o.DiscontNDS10.HasValue ? Math.Round(o.DiscontNDS10.Value, 2) : o.DiscontNDS10,
				o.DiscontWithOutNDS20.HasValue ? Math.Round(o.DiscontWithOutNDS20.Value, 2) : o.DiscontWithOutNDS20,
				o.DiscontNDS20.HasValue ? Math.Round(o.DiscontNDS20.Value, 2) : o.DiscontNDS20,
				o.Bold,
			}
			);

			//Поля стиля ячейки.
			var boldCellStyle = book.CreateCellStyle();
			boldCellStyle.SetFont(headerFont);
			boldCellStyle.BorderBottom = BorderStyle.Medium;
			boldCellStyle.BorderLeft = BorderStyle.Medium;
			boldCellStyle.BorderTop = BorderStyle.Medium;
			boldCellStyle.BorderRight = BorderStyle.Medium;
			boldCellStyle.WrapText = true;
			boldCellStyle.VerticalAlignment = VerticalAlignment.Top;

			var cellStyle = book.CreateCellStyle();
			cellStyle.BorderBottom = BorderStyle.Medium;
			cellStyle.BorderLeft = BorderStyle.Medium;
			cellStyle.BorderTop = BorderStyle.Medium;
			cellStyle.BorderRight = BorderStyle.Medium;
			cellStyle.WrapText = true;
			cellStyle.VerticalAlignment = VerticalAlignment.Top;

			// Each item becomes one sheet row, in the order of Items.
			foreach (var line in content)
			{
				//Смещено на строку с которой начинаем заполнение
				headerRow = sheet.CreateRow(i);
				i++;
				//Заполнение данными.
				for (int j = 0; j < line.Length - 1; j++)
				{
					// Stops before the last element, so the Bold flag is never written to a cell.
					// Null sums become empty text, so missing values show as blank cells.
					headerRow.SetCellValue(j + 1, line[j] != null ? line[j] : "");
					// Index 27 is the Bold flag. The cast needs a boxed bool, and that flag picks
					// the bold style for the whole row.
					if ((Boolean)line[27])
					{
						headerRow.Cells[j].CellStyle = boldCellStyle;
					}
					else
					{
						headerRow.Cells[j].CellStyle = cellStyle;
					}
				}
			}

			// i already points past the last data row; adding one leaves a blank row before the
			// footer.
			i = i + 1;
			headerRow = sheet.CreateRow(i);
			i++;
			headerRow.SetCellValue(1, "Приложение _______________ документов");
			// i was already advanced, so i - 1 is the row just created.
			rangeAddress = new CellRangeAddress(i - 1, i - 1, 1, 8);
			sheet.AddMergedRegion(rangeAddress);

			i = i + 1;
			headerRow = sheet.CreateRow(i);
			i++;
			// The embedded line break puts the signature blanks on a second line of the merged
			// cell.
			headerRow.SetCellValue(1, "Отчет с документами принял и проверил\r\n______________________________      _____________________________     ___________________________________");
			rangeAddress = new CellRangeAddress(i - 1, i - 1, 1, 8);
			sheet.AddMergedRegion(rangeAddress);

			var textAndBottomCenterStyle = book.CreateCellStyle();
			textAndBottomCenterStyle.VerticalAlignment = VerticalAlignment.Top;
			textAndBottomCenterStyle.Alignment = HorizontalAlignment.Center;

			// The caption row follows at once with no gap, so each caption sits under its blank
			// line.
			headerRow = sheet.CreateRow(i);
			i++;
			headerRow.SetCellValue(2, "(должность)");
			rangeAddress = new CellRangeAddress(i - 1, i - 1, 2, 3);
			sheet.AddMergedRegion(rangeAddress);
			// Cells[0], [1] and [2] are the three caption cells in the order they were created.
			headerRow.Cells[0].CellStyle = textAndBottomCenterStyle;
			headerRow.SetCellValue(4, "(подпись)");
			rangeAddress = new CellRangeAddress(i - 1, i - 1, 4, 5);
			sheet.AddMergedRegion(rangeAddress);
			headerRow.Cells[1].CellStyle = textAndBottomCenterStyle;
			headerRow.SetCellValue(6, "(расшифровка подписи)");
			rangeAddress = new CellRangeAddress(i - 1, i - 1, 6, 7);
			sheet.AddMergedRegion(rangeAddress);
			headerRow.Cells[2].CellStyle = textAndBottomCenterStyle;

			// Leaves one blank row between the two signature blocks.
			i = i + 1;
			headerRow = sheet.CreateRow(i);
			i++;
			headerRow.SetCellValue(1, "Материально ответственное лицо\r\n______________________________      _____________________________     ___________________________________");
			rangeAddress = new CellRangeAddress(i - 1, i - 1, 1, 8);
			sheet.AddMergedRegion(rangeAddress);

			headerRow = sheet.CreateRow(i);
			i++;
			headerRow.SetCellValue(2, "(должность)");
			rangeAddress = new CellRangeAddress(i - 1, i - 1, 2, 3);
			sheet.AddMergedRegion(rangeAddress);
			headerRow.Cells[0].CellStyle = textAndBottomCenterStyle;
			headerRow.SetCellValue(4, "(подпись)");
			rangeAddress = new CellRangeAddress(i - 1, i - 1, 4, 5);
			sheet.AddMergedRegion(rangeAddress);
			headerRow.Cells[1].CellStyle = textAndBottomCenterStyle;
			headerRow.SetCellValue(6, "(расшифровка подписи)");
			rangeAddress = new CellRangeAddress(i - 1, i - 1, 6, 7);
			sheet.AddMergedRegion(rangeAddress);
			headerRow.Cells[2].CellStyle = textAndBottomCenterStyle;

			// The workbook is handed over whole; how it is saved or shown is up to ExcelExporter.
			return ExcelExporter.Export(book);

		}
		/// <summary>
		/// Returns Preview's result rather than yielding, so the selection and settings are taken
		/// when this method is called.
		/// </summary>
		public IEnumerable<IResult> TruePrint()
		{
			var addresses = Addresses2.Value
				.Where(s => s.IsSelected)
				.Select(s => s.Item)
				.ToArray();
			// Keeps waybill settings whose BelongsToAddress has the Id of a selected address. With
			// no selection the list is empty.
			var settings = Settings.Value.Waybills
				.Where(x => addresses.Select(i => i.Id).Contains(x.BelongsToAddress.Id))
				.ToList();
			// Begin and End are passed as they are, not as their values as in Export, and Items is
			// copied into an array.
			var doc = new GoodsReportWithNDSDocument(settings, Items.Value.ToArray(), Begin, End, addresses);
			return Preview(DisplayName, doc);
		}

		public override PrintResult Print()
		{
			// Starts the preview as a coroutine with no context and no completion callback, so
			// callers of Print get null instead of a PrintResult.
			Coroutine.BeginExecute(TruePrint().GetEnumerator(), null, null);
			return null;
		}

		public void ShowEnter()
		{
			// Does nothing unless CanShowEnter allows it.
			if (!CanShowEnter)
			{
				return;
			}
			EnterItems();
		}

		public void EnterItems()
		{
			// Both the document type and the id must be present; if either is missing, nothing
			// opens.
			if (!CurrentItem.Value.TypeDoc.HasValue
				|| !CurrentItem.Value.Id.HasValue)
				return;
			// The id is cast explicitly to System.Guid before it goes to Shell.OpenDoc with the
			// document type.
			var Id = (System.Guid)CurrentItem.Value.Id.Value;
			Shell.OpenDoc(Id, CurrentItem.Value.TypeDoc.Value);
		}
	}
}
