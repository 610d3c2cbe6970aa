/*
 * Builds the printed act of return to the supplier in landscape. It starts with a centred title
 * carrying the return's number and date, then the sender and receiver lines and, when there is
 * one, the comment. A table of the given return lines follows, with a totals row, then the grand
 * total in figures and words and two signature lines. The waybill requisites are looked up once,
 * in the constructor, and BuildDoc only reads the stored fields.
 */
using System.Linq;
using System.Windows;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Act of return to the supplier: the returned lots with the waybills they came by and their
	/// supplier prices with and without VAT.
	/// </summary>
	public class ReturnToSuppliersActDocument : BaseDocumentForExpenseDoc
	{
		private readonly ReturnLine[] lines;
		private readonly ReturnDoc returnDoc;
		private readonly WaybillSettings waybillSettings;

		public ReturnToSuppliersActDocument(ReturnLine[] lines, ReturnDoc doc, Settings settings) : base(doc)
		{
			this.lines = lines;
			returnDoc = doc;
			// Null when settings are null or no waybill requisites belong to the address;
			// Organization then prints the address name instead.
			waybillSettings = StockDocPrint.GetWaybillSettings(settings, doc.Address);
		}

		protected override void BuildDoc()
		{
			Landscape();
			Header($"Акт возврата поставщику № {returnDoc.NumberDoc} от {returnDoc.Date:d}").TextAlignment = TextAlignment.Center;
			Block($"Отправитель: {StockDocPrint.Organization(waybillSettings, returnDoc.Address)}");
			Block($"Получатель: {StockDocPrint.Receiver(returnDoc)}");
			if (!string.IsNullOrEmpty(returnDoc.Comment))
				Block($"Комментарий: {returnDoc.Comment}");

			var columns = new[] {
				new PrintColumn("№", 30),
				new PrintColumn("Наименование", 220),
				new PrintColumn("Производитель", 120),
				new PrintColumn("Серия", 80),
				new PrintColumn("Срок годности", 70),
				new PrintColumn("Накладная", 90),
				new PrintColumn("Кол-во", 55),
				new PrintColumn("Цена без НДС", 70),
				new PrintColumn("Сумма без НДС", 75),
				new PrintColumn("Цена с НДС", 70),
				new PrintColumn("Сумма с НДС", 75),
			};
			// Rows are numbered from one, and a line whose Stock is null leaves the waybill cell
			// empty.
			var rows = lines.Select((x, i) => new object[] {
				i + 1,
				x.Product,
				x.Producer,
				x.SerialNumber,
				x.Period,
				x.Stock?.WaybillNumber,
				x.NormalizedQuantity,
				x.SupplierCostWithoutNds,
				x.SupplierSumWithoutNds,
				x.SupplierCost,
				x.SupplierSum
			}).ToList();
			// The totals row keeps eleven cells, one per column, and null fills every column that
			// is not summed.
			rows.Add(new object[] { null, "Итого", null, null, null, null, lines.Sum(x => x.NormalizedQuantity), null,
				lines.Sum(x => x.SupplierSumWithoutNds), null, lines.Sum(x => x.SupplierSum) });
			BuildTable(rows, columns);

			var sum = lines.Sum(x => x.SupplierSum);
			Block($"Всего наименований: {lines.Length}, на сумму {sum:0.00} ({RusCurrency.Str((double)sum)})");
			Block(StockDocPrint.Signature("Сдал"));
			Block(StockDocPrint.Signature("Принял"));
		}
	}
}
