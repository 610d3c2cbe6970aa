/*
 * Prints the INV-3 register in landscape. It writes the form and document header and the
 * responsible person's statement and signature. Next comes a table of the lots with the counted
 * figures and the recorded figures under two group headers, followed by a totals row and a summary
 * line. The commission's and the responsible person's signatures close it. All data comes from the
 * document and the lines passed to the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Stocktaking register INV-3 (инвентаризационная опись ТМЦ): each lot counted, actually found
	/// and as recorded, at retail prices.
	/// </summary>
	public class InventoryRegisterDocument : BaseDocumentForExpenseDoc
	{
		private readonly Inventory2Doc inventoryDoc;
		private readonly IList<Inventory2Line> lines;

		public InventoryRegisterDocument(Inventory2Doc doc, IList<Inventory2Line> lines) : base(doc)
		{
			Name = "Инвентаризационная опись ТМЦ";
			inventoryDoc = doc;
			this.lines = lines;
		}

		protected override void BuildDoc()
		{
			Landscape();
			Block("Унифицированная форма № ИНВ-3").TextAlignment = TextAlignment.Right;
			Block($"Организация: {inventoryDoc.Address?.NameExt}");
			Header($"ИНВЕНТАРИЗАЦИОННАЯ ОПИСЬ ТОВАРНО-МАТЕРИАЛЬНЫХ ЦЕННОСТЕЙ № {inventoryDoc.NumberDoc} от {inventoryDoc.Date:d}")
				.TextAlignment = TextAlignment.Center;
			Block("К началу проведения инвентаризации все расходные и приходные документы на ценности сданы, все ценности, "
				+ "поступившие на мою (нашу) ответственность, оприходованы, а выбывшие списаны в расход.");
			Block(StockDocPrint.Signature("Материально ответственное лицо"));

			var columns = new[] {
				new PrintColumn("№", 30),
				new PrintColumn("Наименование", 220),
				new PrintColumn("Производитель", 120),
				new PrintColumn("Серия", 80),
				new PrintColumn("Срок годности", 70),
				new PrintColumn("Цена", 65),
				new PrintColumn("Кол-во", 55),
				new PrintColumn("Сумма", 75),
				new PrintColumn("Кол-во", 55),
				new PrintColumn("Сумма", 75),
			};
			// These are zero-based column indexes: 6–7 are the counted quantity and sum, and 8–9
			// the recorded ones. This matches the value order of each row below.
			var groups = new[] {
				new ColumnGroup("Фактическое наличие", 6, 7),
				new ColumnGroup("По данным учета", 8, 9),
			};
			var rows = lines.Select((x, i) => new object[] {
				i + 1,
				x.Product,
				x.Producer,
				x.SerialNumber,
				x.Period,
				x.RetailCost,
				x.FactQuantity,
				x.FactRetailSum,
				x.Quantity,
				x.RetailSum
			}).ToList();
			// The first six cells, from number to price, stay null so that the four sums land
			// under their group columns.
			rows.Add(new object[] { null, "Итого", null, null, null, null, lines.Sum(x => x.FactQuantity),
				lines.Sum(x => x.FactRetailSum), lines.Sum(x => x.Quantity), lines.Sum(x => x.RetailSum) });
			BuildTable(rows, columns, groups);

			// The summary counts lines as ordinal numbers and sums the counted units. For example,
			// two lines with 3 and 5 counted units print 2 numbers and 8 units. The sum is cast to
			// double for RusCurrency.Str.
			var sum = lines.Sum(x => x.FactRetailSum);
			Block($"Итого по описи: порядковых номеров {lines.Count}, количество единиц фактически {lines.Sum(x => x.FactQuantity)}, "
				+ $"на сумму {sum:0.00} ({RusCurrency.Str((double)sum)})");
			Block(StockDocPrint.Signature("Председатель комиссии"));
			Block(StockDocPrint.Signature("Члены комиссии"));
			Block("Все ценности, поименованные в настоящей описи, комиссией проверены в натуре в моем (нашем) присутствии "
				+ "и внесены в опись, в связи с чем претензий к инвентаризационной комиссии не имею (не имеем).");
			Block(StockDocPrint.Signature("Материально ответственное лицо"));
		}
	}
}
