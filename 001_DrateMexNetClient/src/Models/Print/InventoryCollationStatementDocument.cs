/*
 * Prints the collation statement in landscape from the stocktaking document and its lines. It
 * writes the header paragraphs, then a table whose last four columns sit under two group headers,
 * surplus and shortage, then the signature lines. Each line's difference quantity decides which
 * pair of cells it fills.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Collation statement INV-19 (сличительная ведомость): the lots whose counted quantity differs
	/// from the recorded one, surplus and shortage at retail prices.
	/// </summary>
	public class InventoryCollationStatementDocument : BaseDocumentForExpenseDoc
	{
		private readonly Inventory2Doc inventoryDoc;
		private readonly List<Inventory2Line> lines;

		public InventoryCollationStatementDocument(Inventory2Doc doc, List<Inventory2Line> lines) : base(doc)
		{
			Name = "Сличительная ведомость";
			inventoryDoc = doc;
			this.lines = lines;
		}

		protected override void BuildDoc()
		{
			Landscape();
			Block("Унифицированная форма № ИНВ-19").TextAlignment = TextAlignment.Right;
			Block($"Организация: {inventoryDoc.Address?.NameExt}");
			Header($"СЛИЧИТЕЛЬНАЯ ВЕДОМОСТЬ результатов инвентаризации товарно-материальных ценностей № {inventoryDoc.NumberDoc} от {inventoryDoc.Date:d}")
				.TextAlignment = TextAlignment.Center;

			var columns = new[] {
				new PrintColumn("№", 30),
				new PrintColumn("Наименование", 220),
				new PrintColumn("Производитель", 120),
				new PrintColumn("Серия", 80),
				new PrintColumn("Цена", 65),
				new PrintColumn("Кол-во", 60),
				new PrintColumn("Сумма", 75),
				new PrintColumn("Кол-во", 60),
				new PrintColumn("Сумма", 75),
			};
			// The group bounds are zero-based column indexes: 5–6 are the first Кол-во and Сумма
			// pair, and 7–8 the second pair.
			var groups = new[] {
				new ColumnGroup("Излишек", 5, 6),
				new ColumnGroup("Недостача", 7, 8),
			};
			var surplus = lines.Where(x => x.DifferenceQuantity > 0).ToArray();
			var shortage = lines.Where(x => x.DifferenceQuantity < 0).ToArray();
			// Every line gets a numbered row, and a line with zero difference fills neither pair.
			// Shortage values are negated so they print positive: a difference of -2 with a sum of
			// -150 shows 2 and 150 under Недостача.
			var rows = lines.Select((x, i) => new object[] {
				i + 1,
				x.Product,
				x.Producer,
				x.SerialNumber,
				x.RetailCost,
				x.DifferenceQuantity > 0 ? x.DifferenceQuantity : (decimal?)null,
				x.DifferenceQuantity > 0 ? x.DifferenceRetailSum : (decimal?)null,
				x.DifferenceQuantity < 0 ? -x.DifferenceQuantity : (decimal?)null,
				x.DifferenceQuantity < 0 ? -x.DifferenceRetailSum : (decimal?)null
			}).ToList();
			// The totals sum the surplus lines and the shortage lines separately. The shortage
			// sums are negated, as in the rows.
			rows.Add(new object[] { null, "Итого", null, null, null,
				surplus.Sum(x => x.DifferenceQuantity), surplus.Sum(x => x.DifferenceRetailSum),
				-shortage.Sum(x => x.DifferenceQuantity), -shortage.Sum(x => x.DifferenceRetailSum) });
			BuildTable(rows, columns, groups);

			Block(StockDocPrint.Signature("Бухгалтер"));
			Block("С результатами сличения ознакомлен:");
			Block(StockDocPrint.Signature("Материально ответственное лицо"));
		}
	}
}
