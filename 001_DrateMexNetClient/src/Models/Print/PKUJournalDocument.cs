/*
 * Prints a landscape journal with one page per report line. Each line gets its own header
 * paragraphs and a table with a single data row. The column set and the group over the day columns
 * are built once and shared by every page. The row's cells follow the column order: opening
 * balance, receipts, receipt document, the daily quantities, their sum and the closing balance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using Common.Tools;
using DrateMex.Net.Client.ViewModels.Inventory;
using PKUJournalLine = DrateMex.Net.Client.ViewModels.Inventory.PKUJournalReport.PKUJournalLine;

namespace DrateMex.Net.Client.Models.Print
{
	// The register of a drug under subject-quantitative accounting (ПКУ), one page per month: the
	// opening balance, the receipts with their documents, the quantity dispensed on each day of
	// the month, the total dispensed and the closing balance, then the signature lines.
	public class PKUJournalDocument : BaseDocument
	{
		private readonly List<WaybillSettings> templates;
		private readonly Catalog catalog;
		private readonly List<PKUJournalLine> lines;
		private readonly DateTime begin;
		private readonly DateTime end;

		public PKUJournalDocument(List<WaybillSettings> templates, Catalog catalog, List<PKUJournalLine> lines, DateTime begin, DateTime end)
		{
			this.templates = templates;
			this.catalog = catalog;
			this.lines = lines;
			this.begin = begin;
			this.end = end;
		}

		protected override void BuildDoc()
		{
			Landscape();
			doc.PagePadding = new Thickness(20);
			// Days 1 to 31 always give 31 columns, whatever the month's length.
			var days = Enumerable.Range(1, 31).ToArray();
			var columns = new[] {
					new PrintColumn("Остаток на начало месяца", 60),
					new PrintColumn("Поступило", 50),
					new PrintColumn("Документ поступления", 110),
				}
				.Concat(days.Select(x => new PrintColumn(x.ToString(), 24)))
				.Concat(new[] {
					new PrintColumn("Итого расход", 50),
					new PrintColumn("Остаток на конец месяца", 60),
				})
				.ToArray();
			// The column widths are passed through NotmalizeWidth once, before any table header is
			// built from them.
			NotmalizeWidth(columns);
			// The three leading columns take indexes 0–2, so the days sit at 3 to 33 (3 + 31 − 1),
			// and the group spans just those columns.
			var groups = new[] { new ColumnGroup("Расход по дням месяца", 3, 3 + days.Length - 1) };

			for (var i = 0; i < lines.Count; i++) {
				var line = lines[i];
				var header = Header("Журнал учета лекарственных средств, подлежащих предметно-количественному учету");
				header.TextAlignment = TextAlignment.Center;
				// The page break goes before every page but the first, so the printout does not
				// open with a blank page.
				header.BreakPageBefore = i > 0;
				Block("Организация: " + templates.Select(x => x.FullName ?? x.Name).Distinct().Implode(", "));
				Block($"Лекарственное средство: {catalog.FullName}");
				Block($"Месяц: {line.Period:MMMM yyyy}, период отчета с {begin:dd.MM.yyyy} по {end:dd.MM.yyyy}");

				var table = BuildTableHeader(columns, groups);
				table.FontSize = 9;
				// The total dispensed is summed from the raw daily values, so days that print
				// empty add nothing. For example, [0, 2, 0, 3] gives 5, with cells blank, 2,
				// blank, 3.
				var dispensed = line.DaysQuantity.Sum();
				var values = new object[] { line.BeforeQuantity, Empty(line.AddQuantity), line.Document?.Trim() }
					.Concat(line.DaysQuantity.Select(x => (object)Empty(x)))
					.Concat(new object[] { dispensed, line.AfterQuantity })
					.ToArray();
				BuildRow(table.RowGroups[0], columns, values);
				doc.Blocks.Add(table);

				Block("Ответственное лицо ______________ ______________ ____________________\n"
					+ "(должность) (подпись) (расшифровка подписи)");
			}
		}

		// A day without movement prints empty.
		private static double? Empty(double value) => value == 0 ? (double?)null : value;
	}
}
