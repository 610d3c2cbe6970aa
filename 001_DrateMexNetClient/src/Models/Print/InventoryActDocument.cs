/*
 * Prints a stocktaking surplus act in landscape. The organisation comes from the waybill settings
 * picked for the document's address in the constructor. The numbered lots follow, then a totals
 * row, the total both in figures and as RusCurrency.Str renders it, and the signatures. The act,
 * its lines and the picked settings are kept from construction and read only by BuildDoc.
 */
using System.Linq;
using System.Windows;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Act of surplus found by a stocktaking: the lots to take into stock with their quantity and
	/// prices.
	/// </summary>
	public class InventoryActDocument : BaseDocument
	{
		private readonly IInventoryActDoc actDoc;
		private readonly IInventoryActLine[] lines;
		private readonly WaybillSettings waybillSettings;

		public InventoryActDocument(Settings settings, IInventoryActDoc doc, IInventoryActLine[] lines)
		{
			Name = "Акт об излишках";
			actDoc = doc;
			this.lines = lines;
			// The settings may come back null; the director's signature below reads them through
			// ?.
			waybillSettings = StockDocPrint.GetWaybillSettings(settings, doc.Address);
		}

		protected override void BuildDoc()
		{
			Landscape();
			Block($"Организация: {StockDocPrint.Organization(waybillSettings, actDoc.Address)}");
			Block($"Подразделение: {actDoc.AddressName}");
			Header($"Акт об излишках № {actDoc.NumberDoc} от {actDoc.Date:d}").TextAlignment = TextAlignment.Center;
			Block($"Основание: {actDoc.ReasonName}");

			var columns = new[] {
				new PrintColumn("№", 30),
				new PrintColumn("Наименование", 240),
				new PrintColumn("Производитель", 130),
				new PrintColumn("Серия", 80),
				new PrintColumn("Срок годности", 75),
				new PrintColumn("Кол-во", 60),
				new PrintColumn("Цена поставщика", 80),
				new PrintColumn("Цена розничная", 80),
				new PrintColumn("Сумма розничная", 85),
			};
			var rows = lines.Select((x, i) => new object[] {
				i + 1,
				x.Product,
				x.Producer,
				x.SerialNumber,
				x.Period,
				x.InventoryActQuantity,
				x.SupplierCost,
				x.RetailCost,
				x.InventoryActRetailSum
			}).ToList();
			// The totals row has nine cells, like the columns. The quantity sum sits under Кол-во
			// and the retail sum under the last column, with null everywhere else.
			rows.Add(new object[] { null, "Итого", null, null, null, lines.Sum(x => x.InventoryActQuantity), null, null,
				lines.Sum(x => x.InventoryActRetailSum) });
			BuildTable(rows, columns);

			var sum = lines.Sum(x => x.InventoryActRetailSum);
			// Всего наименований counts lines, not units. The retail sum is cast to double before
			// it goes to RusCurrency.Str.
			Block($"Всего наименований: {lines.Length}, на сумму {sum:0.00} ({RusCurrency.Str((double)sum)})");
			Block(StockDocPrint.Signature("Руководитель", waybillSettings?.Director));
			Block(StockDocPrint.Signature("Председатель комиссии"));
			Block(StockDocPrint.Signature("Члены комиссии"));
		}
	}
}
