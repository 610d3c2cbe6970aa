/*
 * Prints the TORG-2 act in landscape from a return document. The receiver organisation comes from
 * the waybill settings picked for the document's address, followed by the supplier. The table
 * lists the return's lines with each lot's supplier waybill number and date, then a totals row.
 * The commission's conclusion, if any, and four signatures close it. The lines are read from the
 * document only when BuildDoc runs.
 */
using System.Linq;
using System.Windows;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// TORG-2 act of a divergence in quantity or quality found on receipt: the returned lines are
	/// the divergence, listed against the supplier's waybills they came by.
	/// </summary>
	public class ReturnDivergenceAct : BaseDocumentForExpenseDoc
	{
		private readonly ReturnDoc returnDoc;
		private readonly WaybillSettings waybillSettings;

		public ReturnDivergenceAct(ReturnDoc doc, Settings settings) : base(doc)
		{
			returnDoc = doc;
			waybillSettings = StockDocPrint.GetWaybillSettings(settings, doc.Address);
		}

		protected override void BuildDoc()
		{
			Landscape();
			Block("Унифицированная форма № ТОРГ-2").TextAlignment = TextAlignment.Right;
			Block($"Получатель: {StockDocPrint.Organization(waybillSettings, returnDoc.Address)}");
			Block($"Структурное подразделение: {returnDoc.Address?.NameExt}");
			Block($"Поставщик: {StockDocPrint.Receiver(returnDoc)}");
			Header($"АКТ № {returnDoc.NumberDoc} от {returnDoc.Date:d} об установленном расхождении по количеству и качеству при приемке товарно-материальных ценностей")
				.TextAlignment = TextAlignment.Center;

			var lines = returnDoc.Lines;
			var columns = new[] {
				new PrintColumn("№", 30),
				new PrintColumn("Наименование", 230),
				new PrintColumn("Производитель", 120),
				new PrintColumn("Серия", 80),
				new PrintColumn("Накладная поставщика", 100),
				new PrintColumn("Дата накладной", 75),
				new PrintColumn("Кол-во расхождения", 75),
				new PrintColumn("Цена", 70),
				new PrintColumn("Сумма", 80),
			};
			// A line without a stock lot leaves both the waybill number and its date null.
			var rows = lines.Select((x, i) => new object[] {
				i + 1,
				x.Product,
				x.Producer,
				x.SerialNumber,
				x.Stock?.WaybillNumber,
				x.Stock?.DocumentDate.ToShortDateString(),
				x.NormalizedQuantity,
				x.SupplierCost,
				x.SupplierSum
			}).ToList();
			// The totals row sums the quantity and the supplier sum; the price column stays empty.
			rows.Add(new object[] { null, "Итого", null, null, null, null, lines.Sum(x => x.NormalizedQuantity), null,
				lines.Sum(x => x.SupplierSum) });
			BuildTable(rows, columns);

			// The conclusion paragraph appears only when the return's comment is not null or
			// empty.
			if (!string.IsNullOrEmpty(returnDoc.Comment))
				Block($"Заключение комиссии: {returnDoc.Comment}");
			Block(StockDocPrint.Signature("Председатель комиссии"));
			Block(StockDocPrint.Signature("Члены комиссии"));
			Block(StockDocPrint.Signature("Представитель поставщика"));
			// The director is passed as null when no waybill settings were found.
			Block(StockDocPrint.Signature("Руководитель", waybillSettings?.Director));
		}
	}
}
