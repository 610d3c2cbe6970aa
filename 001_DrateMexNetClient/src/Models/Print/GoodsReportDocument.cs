/*
 * Builds the goods report as a landscape flow document. The header paragraphs come from the
 * settings, the addresses and the period. Then comes a table with a number column in front of the
 * chosen report columns, each shown at most once and in enum order. Each report line becomes one
 * row, its cells read through Value in that same column order. Bold lines get no number and print
 * in bold. The table is added to the document only after all its rows are built, and the signature
 * lines follow it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using Common.Tools;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
	// The goods report on the ТОРГ-29 form: organisation and department, the period, the
	// movement table with the chosen columns (all nine when none are given), then the signatures.
	public class GoodsReportDocument : BaseDocument
	{
		private readonly List<WaybillSettings> settings;
		private readonly GoodsReportLine[] lines;
		private readonly DateTime begin;
		private readonly DateTime end;
		private readonly Address[] addresses;
		private readonly GoodsReportDocumentColumns[] columns;

		public GoodsReportDocument(List<WaybillSettings> settings, GoodsReportLine[] lines, DateTime begin, DateTime end,
			Address[] addresses, GoodsReportDocumentColumns[] columns = null)
		{
			// The padding is set in the constructor, so it is already in place when BuildDoc runs.
			doc.PagePadding = new Thickness(36, 29, 50, 29);
			this.settings = settings;
			this.lines = lines;
			this.begin = begin;
			this.end = end;
			this.addresses = addresses;
			// A null column list becomes every value of the enum, as Enum.GetValues returns them.
			this.columns = columns ?? (GoodsReportDocumentColumns[])Enum.GetValues(typeof(GoodsReportDocumentColumns));
		}

		protected override void BuildDoc()
		{
			Landscape();
			var form = Block("Унифицированная форма № ТОРГ-29\nУтверждена постановлением Госкомстата\nРоссии от 25.12.98 г. № 132");
			form.TextAlignment = TextAlignment.Right;
			form.FontSize = 8;
			// Several settings may carry the same name, so the names are made distinct before
			// joining. The address names are joined as they come.
			Block("Организация: " + settings.Select(x => x.Name).Distinct().Implode(", "));
			Block("Структурное подразделение: " + addresses.Select(x => x.Name).Implode(", "));
			Header("ТОВАРНЫЙ ОТЧЕТ").TextAlignment = TextAlignment.Center;
			Block($"Дата составления {DateTime.Now:dd.MM.yyyy}, период с {begin:dd.MM.yyyy} по {end:dd.MM.yyyy}")
				.TextAlignment = TextAlignment.Center;
			Block("Материально ответственное лицо ______________________________ (должность, Ф.И.О.)");

			// Duplicates are dropped and the order is the enum's, whatever order the caller used.
			// For example, {FactSum, Description, FactSum} prints Description, then FactSum.
			var shown = columns.Distinct().OrderBy(x => x).ToArray();
			// The description column is 350 wide and every other chosen column 70. Titles is
			// indexed by the enum value, so its order has to match the enum's.
			var printColumns = new[] { new PrintColumn("№ п/п", 30) }
				.Concat(shown.Select(x => x == GoodsReportDocumentColumns.Description
					? new PrintColumn(Titles[(int)x], 350)
					: new PrintColumn(Titles[(int)x], 70)))
				.ToArray();
			var table = BuildTableHeader(printColumns);
			var number = 1;
			foreach (var line in lines) {
				// The counter advances only on lines that are not bold, so plain, bold, plain
				// lines are numbered 1, blank, 2.
				var values = new object[] { line.Bold ? null : (object)number++ }
					.Concat(shown.Select(x => Value(line, x)))
					.ToArray();
				var row = BuildRow(table.RowGroups[0], printColumns, values);
				if (line.Bold)
					row.FontWeight = FontWeights.Bold;
			}
			doc.Blocks.Add(table);

			Block("Приложение _______________ документов");
			Block("Отчет с документами принял и проверил ______________ ______________ ____________________\n"
				+ "(должность) (подпись) (расшифровка подписи)");
			Block("Материально ответственное лицо ______________ ______________ ____________________\n"
				+ "(должность) (подпись) (расшифровка подписи)");
		}

		// Titles by GoodsReportDocumentColumns value, as on the screen and in the .xls export.
		private static readonly string[] Titles = {
			"Вид движения/Контрагент/Документ",
			"Стоимость в ценах поставщика",
			"Стоимость в складских ценах",
			"Наценка, %",
			"Наценка",
			"Стоимость в фактических ценах",
			"Свободная продажа",
			"Скидка/Накидка, %",
			"Скидка/Накидка, руб",
		};

		/// <summary>
		/// Maps a report column to the line's value for it. Any column not matched by an earlier
		/// case falls to the default and returns the line's Discont.
		/// </summary>
		private static object Value(GoodsReportLine line, GoodsReportDocumentColumns column)
		{
			switch (column) {
				case GoodsReportDocumentColumns.Description: return line.Description;
				case GoodsReportDocumentColumns.SupplierSum: return line.SupplierSum;
				case GoodsReportDocumentColumns.StockSum: return line.StockSum;
				case GoodsReportDocumentColumns.RetailMarkupPercent: return line.RetailMarkupPercent;
				case GoodsReportDocumentColumns.RetailMarkup: return line.RetailMarkup;
				case GoodsReportDocumentColumns.FactSum: return line.FactSum;
				case GoodsReportDocumentColumns.FreeSaleSum: return line.FreeSaleSum;
				case GoodsReportDocumentColumns.DiscontPercent: return line.DiscontPercent;
				default: return line.Discont;
			}
		}
	}
}
