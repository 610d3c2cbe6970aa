/*
 * Prints a reassessment act in landscape. It writes the address name and title, then a table built
 * from the lines. A totals row is appended to that table's first row group, followed by two
 * signature lines. Values are turned into strings before they reach the table, and a missing price
 * or sum stays null.
 */
using System.Linq;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Reassessment act: each lot with its old and new retail price and sums, the difference and the totals.
	/// </summary>
	public class ReassessmentActDocument : BaseDocument
	{
		private readonly ReassessmentDoc reassessmentDoc;
		private readonly ReassessmentLine[] lines;

		public ReassessmentActDocument(ReassessmentDoc doc, ReassessmentLine[] lines)
		{
			reassessmentDoc = doc;
			this.lines = lines;
		}

		protected override void BuildDoc()
		{
			Landscape();
			Block(reassessmentDoc.Address?.Name);
			Header($"Акт переоценки № {reassessmentDoc.NumberDoc} от {reassessmentDoc.Date:d}");
			var columns = new[] {
				new PrintColumn("№", 30),
				new PrintColumn("Наименование товара", 250),
				new PrintColumn("Производитель", 140),
				new PrintColumn("Серия", 80),
				new PrintColumn("Кол-во", 60),
				new PrintColumn("Старая цена", 80),
				new PrintColumn("Новая цена", 80),
				new PrintColumn("Старая сумма", 90),
				new PrintColumn("Новая сумма", 90),
				new PrintColumn("Разница", 90),
			};
			// Quantity uses 0.###, so 3 prints as 3 and 2.5 as 2.5. Money uses 0.00, so 12.5
			// prints as 12.50.
			var rows = lines.Select((x, i) => new object[] {
				i + 1, x.Product, x.Producer, x.SerialNumber, x.Quantity.ToString("0.###"),
				x.SrcRetailCost?.ToString("0.00"), x.RetailCost?.ToString("0.00"), x.SrcRetailSum?.ToString("0.00"),
				x.RetailSum?.ToString("0.00"), x.DifferenceRetailSumSrc?.ToString("0.00")
			});
			var table = BuildTable(rows, columns);
			var total = new ReassessmentDocSumm(lines);
			// The ten values follow the columns: the total's text under the name, nulls from
			// producer through new price, then the old sum, new sum and difference totals from
			// ReassessmentDocSumm.
			BuildRow(table.RowGroups[0], columns, null, total.Text, null, null, null, null, null,
				total.SetSrcRetailSum?.ToString("0.00"), total.SetRetailSum?.ToString("0.00"),
				total.SetDifferenceRetailSum?.ToString("0.00"));
			Block("Председатель комиссии ____________________");
			Block("Члены комиссии ____________________");
		}
	}
}
