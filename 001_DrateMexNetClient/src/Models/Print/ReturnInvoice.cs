/*
 * Prints the return's VAT invoice in landscape. The seller block comes from the waybill settings
 * picked for the document's address. The buyer block comes from the return's supplier, with
 * fallbacks to the company and the supplier name. A table of lines at supplier prices follows,
 * with the tax derived per line, then a totals row. The grand total goes through RusCurrency.Str,
 * and two signatures close the document. Values read from possibly missing settings or stock go
 * through ?. and print empty when absent.
 */
using System.Linq;
using System.Windows;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// VAT invoice (счет-фактура) of a return: the pharmacy's organisation sells the goods back to
	/// the supplier at the supplier's prices.
	/// </summary>
	public class ReturnInvoice : BaseDocumentForExpenseDoc
	{
		private readonly ReturnDoc returnDoc;
		private readonly WaybillSettings waybillSettings;

		public ReturnInvoice(ReturnDoc doc, Settings settings) : base(doc)
		{
			returnDoc = doc;
			waybillSettings = StockDocPrint.GetWaybillSettings(settings, doc.Address);
		}

		protected override void BuildDoc()
		{
			Landscape();
			var seller = waybillSettings;
			Header($"СЧЕТ-ФАКТУРА № {returnDoc.NumberDoc} от {returnDoc.Date:d}");
			Block("ИСПРАВЛЕНИЕ № -- от --");
			Block($"Продавец: {seller?.FullName}");
			Block($"Адрес: {seller?.Address}");
			Block($"ИНН/КПП продавца: {seller?.Inn}/{seller?.Kpp}");
			Block($"Грузоотправитель и его адрес: {StockDocPrint.Organization(seller, returnDoc.Address)}");
			Block($"Грузополучатель и его адрес: {StockDocPrint.Receiver(returnDoc)}");
			Block("К платежно-расчетному документу № ____ от ____");
			var buyer = returnDoc.Supplier;
			// Each buyer field falls back in turn: the supplier's value first, then the company's,
			// and for the name finally the return's supplier name.
			Block($"Покупатель: {buyer?.FullName ?? returnDoc.Company?.OrgFullName ?? returnDoc.SupplierName}");
			Block($"Адрес: {buyer?.Address ?? returnDoc.Company?.Address}");
			Block($"ИНН/КПП покупателя: {buyer?.Inn ?? returnDoc.Company?.Inn}/{buyer?.Kpp ?? returnDoc.Company?.Kpp}");
			Block("Валюта: наименование, код Российский рубль, 643");

			var lines = returnDoc.Lines;
			var columns = new[] {
				new PrintColumn("Наименование товара", 270),
				new PrintColumn("Ед. изм.", 45),
				new PrintColumn("Кол-во", 55),
				new PrintColumn("Цена за единицу без НДС", 80),
				new PrintColumn("Стоимость без НДС", 85),
				new PrintColumn("Налоговая ставка", 60),
				new PrintColumn("Сумма налога", 75),
				new PrintColumn("Стоимость с налогом", 85),
				new PrintColumn("Страна происхождения", 90),
				new PrintColumn("Номер таможенной декларации", 100),
			};
			// Product and producer share one cell: "A" and "B" give "A, B", and an empty producer
			// gives just "A". The unit falls back to шт. The tax is the sum minus the sum without
			// VAT, e.g. 110 − 100 = 10. A null rate prints без НДС, and a rate of 10 prints 10%.
			var rows = lines.Select(x => new object[] {
				x.Product + (string.IsNullOrEmpty(x.Producer) ? "" : ", " + x.Producer),
				x.Stock?.Unit ?? "шт",
				x.NormalizedQuantity,
				x.SupplierCostWithoutNds,
				x.SupplierSumWithoutNds,
				x.Nds != null ? x.Nds + "%" : "без НДС",
				x.SupplierSum - x.SupplierSumWithoutNds,
				x.SupplierSum,
				x.Stock?.Country,
				x.BillOfEntryNumber
			}).ToList();
			// The totals row has ten cells, like the columns: the label under the name and the
			// three money sums under their columns.
			rows.Add(new object[] { "Всего к оплате", null, null, null, lines.Sum(x => x.SupplierSumWithoutNds), null,
				lines.Sum(x => x.SupplierSum - x.SupplierSumWithoutNds), lines.Sum(x => x.SupplierSum), null, null });
			BuildTable(rows, columns);

			Block($"Всего к оплате: {RusCurrency.Str((double)lines.Sum(x => x.SupplierSum))}");
			Block(StockDocPrint.Signature("Руководитель организации", seller?.Director));
			Block(StockDocPrint.Signature("Главный бухгалтер", seller?.Accountant));
		}
	}
}
