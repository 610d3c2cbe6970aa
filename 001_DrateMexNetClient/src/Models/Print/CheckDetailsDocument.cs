/*
 * Lays out one check as a flow document. BuildDoc writes the centred title and the header
 * paragraphs, turns each check line into a row for BuildTable, and then prints three totals
 * computed over the same lines. The lines and the check are kept as given and are only read when
 * BuildDoc runs.
 */
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// The check as the journal shows it: its header, its lines with retail price, discount and sum, and the totals.
	/// </summary>
	public class CheckDetailsDocument : BaseDocument
	{
		private readonly CheckLine[] lines;
		private readonly Check check;

		public CheckDetailsDocument(CheckLine[] lines, Check check)
		{
			this.lines = lines;
			this.check = check;
		}

		protected override void BuildDoc()
		{
			doc.Blocks.Add(new Paragraph(new Run($"Чек №{check.NumberDoc} от {check.Date:dd.MM.yyyy HH:mm}")) {
				FontWeight = FontWeights.Bold,
				FontSize = 16,
				TextAlignment = TextAlignment.Center,
			});
			Block($"Адрес: {check.Address?.Name}");
			Block($"Кассир: {check.Clerk}");
			// The discount card paragraph is left out when the check's card number is null or
			// empty.
			if (!string.IsNullOrEmpty(check.NumberCard))
				Block($"Дисконтная карта: {check.NumberCard}");

			var columns = new[] {
				new PrintColumn("№", 30),
				new PrintColumn("Штрихкод", 115),
				new PrintColumn("Наименование", 200),
				new PrintColumn("Производитель", 110),
				new PrintColumn("Кол-во", 55),
				new PrintColumn("Цена розничная", 70),
				new PrintColumn("Скидка", 60),
				new PrintColumn("Сумма", 70),
			};
			// Each row's values must stay in the order of the columns above. The zero-based index
			// plus one gives the row number, so the first line prints as 1.
			var rows = lines.Select((x, i) => new object[] {
				i + 1,
				x.Barcode,
				x.Product,
				x.Producer,
				x.DisplayedQuantity,
				x.RetailCost,
				x.DiscontSum,
				x.Sum
			});
			BuildTable(rows, columns);

			// The totals are summed from the lines here, not read from the check. N2 prints two
			// decimals with the current culture's group separator.
			Block($"Сумма без скидки: {lines.Sum(x => x.RetailSum):N2}");
			Block($"Скидка: {lines.Sum(x => x.DiscontSum):N2}");
			Block($"Итого: {lines.Sum(x => x.Sum):N2}").FontWeight = FontWeights.Bold;
		}
	}
}
