/*
 * Prints a write-off act in landscape: the organisation and subdivision lines, a centred title,
 * the reason, and a table of the given lines at supplier and retail sums with a totals row. The
 * retail total in figures and words comes next, above three signature lines. The organisation
 * comes from the waybill requisites looked up for the act's address at construction, or is the
 * address name when none are set up.
 */
using System.Linq;
using System.Windows;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Write-off act: the lots written off for the reason of the document, at supplier and retail
	/// prices.
	/// </summary>
	public class WriteoffActDocument : BaseDocument
	{
		private readonly IWriteoffActDoc actDoc;
		private readonly IWriteoffActLine[] lines;
		private readonly WaybillSettings waybillSettings;

		public WriteoffActDocument(Settings settings, IWriteoffActDoc doc, IWriteoffActLine[] lines)
		{
			Name = "Акт списания";
			actDoc = doc;
			this.lines = lines;
			waybillSettings = StockDocPrint.GetWaybillSettings(settings, doc.Address);
		}

		protected override void BuildDoc()
		{
			Landscape();
			Block($"Организация: {StockDocPrint.Organization(waybillSettings, actDoc.Address)}");
			Block($"Подразделение: {actDoc.AddressName}");
			Header($"Акт списания № {actDoc.NumberDoc} от {actDoc.Date:d}").TextAlignment = TextAlignment.Center;
			Block($"Причина списания: {actDoc.ReasonName}");

			var columns = new[] {
				new PrintColumn("№", 30),
				new PrintColumn("Наименование", 230),
				new PrintColumn("Производитель", 120),
				new PrintColumn("Серия", 80),
				new PrintColumn("Срок годности", 75),
				new PrintColumn("Кол-во", 55),
				new PrintColumn("Сумма поставщика без НДС", 85),
				new PrintColumn("Сумма поставщика с НДС", 85),
				new PrintColumn("Цена розничная", 75),
				new PrintColumn("Сумма розничная", 85),
			};
			var rows = lines.Select((x, i) => new object[] {
				i + 1,
				x.Product,
				x.Producer,
				x.SerialNumber,
				x.Period,
				x.WriteoffActQuantity,
				x.SupplierSumWithoutNds,
				x.SupplierSum,
				x.RetailCost,
				x.WriteoffActRetailSum
			}).ToList();
			// The totals row has ten cells, one for each of the ten columns.
			rows.Add(new object[] { null, "Итого", null, null, null, lines.Sum(x => x.WriteoffActQuantity),
				lines.Sum(x => x.SupplierSumWithoutNds), lines.Sum(x => x.SupplierSum), null, lines.Sum(x => x.WriteoffActRetailSum) });
			BuildTable(rows, columns);

			// Sum skips null line sums, and an act with no lines totals 0.00.
			var sum = lines.Sum(x => x.WriteoffActRetailSum) ?? 0;
			Block($"Всего наименований: {lines.Length}, на сумму {sum:0.00} ({RusCurrency.Str((double)sum)})");
			// The director's name is printed when requisites exist; otherwise the line is left
			// blank.
			Block(StockDocPrint.Signature("Руководитель", waybillSettings?.Director));
			Block(StockDocPrint.Signature("Председатель комиссии"));
			Block(StockDocPrint.Signature("Члены комиссии"));
		}
	}
}
