/*
 * Prints the universal transfer document of a shipping document in landscape. It shows the status,
 * the invoice number and accounting date, and the seller, shipper, consignee and buyer requisites.
 * Then come the goods table with a total row, the amount payable in words and the signature lines.
 * The constructor finds the waybill requisites for the document's address and builds
 * UniversalTransferDocumentSettings from them and ShipTo; BuildDoc reads the parties back from
 * Settings, so edits made there before building are printed. Each shipping line also serves as an
 * ITorg12Line for quantities and sums.
 */
using System.Linq;
using System.Windows;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Universal transfer document (УПД) of a shipping invoice: invoice and consignment note in one.
	/// Status 1 under VAT taxation, 2 otherwise. The parties are in Settings
	/// (UniversalTransferDocumentSettings), editable before printing.
	/// </summary>
	public class UniversalTransferDocument : BaseDocumentForExpenseDoc
	{
		private readonly ShippingDoc shippingDoc;
		private readonly WaybillSettings waybillSettings;

		public UniversalTransferDocument(ShippingDoc shippingDoc, Settings settings) : base(shippingDoc)
		{
			Name = "Универсальный передаточный документ";
			this.shippingDoc = shippingDoc;
			waybillSettings = StockDocPrint.GetWaybillSettings(settings, shippingDoc.Address);
			Settings = new UniversalTransferDocumentSettings(waybillSettings, shippingDoc.ShipTo);
		}

		protected override void BuildDoc()
		{
			Landscape();
			var settings = (UniversalTransferDocumentSettings)Settings;
			// The status is 1 only when requisites exist and their taxation is Nds, and missing
			// requisites give status 2.
			var status = waybillSettings?.Taxation == Taxation.Nds ? 1 : 2;
			Block($"Универсальный передаточный документ. Статус: {status}");
			Header($"Счет-фактура № {shippingDoc.ExternalNumberdoc} от {shippingDoc.AccountingDate:d}");
			Block("Исправление № -- от --");
			Block($"Продавец: {settings.Seller}");
			Block($"Адрес: {settings.SellerAddress}");
			Block($"ИНН/КПП продавца: {settings.SellerInn}/{settings.SellerKpp}");
			Block($"Грузоотправитель и его адрес: {settings.From}");
			Block($"Грузополучатель и его адрес: {settings.To}");
			Block("К платежно-расчетному документу № ____ от ____");
			Block($"Покупатель: {settings.Buyer}");
			Block($"Адрес: {settings.BuyerAddress}");
			Block($"ИНН/КПП покупателя: {settings.BuyerInn}/{settings.BuyerKpp}");
			Block("Валюта: наименование, код Российский рубль, 643");

			// Cast throws when it is enumerated here if a line is not an ITorg12Line; this array
			// feeds the totals row and the amount in words.
			var lines = shippingDoc.Lines.Cast<ITorg12Line>().ToArray();
			var columns = new[] {
				new PrintColumn("№", 30),
				new PrintColumn("Наименование товара", 250),
				new PrintColumn("Ед. изм.", 45),
				new PrintColumn("Кол-во", 55),
				new PrintColumn("Цена за единицу без НДС", 75),
				new PrintColumn("Стоимость без НДС", 80),
				new PrintColumn("Акциз", 45),
				new PrintColumn("Налоговая ставка", 55),
				new PrintColumn("Сумма налога", 70),
				new PrintColumn("Стоимость с налогом", 80),
				new PrintColumn("Страна происхождения", 80),
				new PrintColumn("Номер таможенной декларации", 100),
			};
			var rows = shippingDoc.Lines.Select((x, i) => {
				var line = (ITorg12Line)x;
				// The unit price is the sum without VAT divided by the quantity: 250.00 over 2
				// gives 125.00. It stays empty for a zero quantity instead of dividing by zero.
				// The rate prints as, for example, 10%, or as "без НДС" when Nds is null, and a
				// missing unit prints as "шт".
				return new object[] {
					i + 1,
					x.Product + (string.IsNullOrEmpty(x.Producer) ? "" : ", " + x.Producer),
					x.Stock?.Unit ?? "шт",
					line.NormalizedQuantity,
					line.NormalizedQuantity != 0 ? line.SumWithoutTax / line.NormalizedQuantity : (decimal?)null,
					line.SumWithoutTax,
					"без акциза",
					line.Nds != null ? line.Nds + "%" : "без НДС",
					line.NdsAmount,
					line.Sum,
					x.Stock?.Country,
					x.BillOfEntryNumber
				};
			}).ToList();
			// The totals row has twelve cells, one per column, and missing VAT amounts count as
			// zero.
			rows.Add(new object[] { null, "Всего к оплате", null, null, null, lines.Sum(x => x.SumWithoutTax), null, null,
				lines.Sum(x => x.NdsAmount ?? 0), lines.Sum(x => x.Sum), null, null });
			BuildTable(rows, columns);

			Block($"Всего к оплате: {RusCurrency.Str((double)lines.Sum(x => x.Sum))}");
			Block(StockDocPrint.Signature("Руководитель организации или иное уполномоченное лицо", waybillSettings?.Director));
			Block(StockDocPrint.Signature("Главный бухгалтер или иное уполномоченное лицо", waybillSettings?.Accountant));
			Block($"Основание передачи (сдачи) / получения (приемки): {settings.Reason}");
			Block(StockDocPrint.Signature("Товар (груз) передал"));
			Block(StockDocPrint.Signature("Товар (груз) получил"));
		}
	}
}
