/*
 * Prints a bill for a shipping document. It shows the seller's bank and tax requisites from the
 * waybill settings of the document's address, the buyer, a goods table, the totals with VAT, and
 * signature lines. BaseDocument.Build runs BuildDoc once.
 */
using System.Linq;
using System.Windows;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Bill for payment of a shipping invoice: the seller's bank requisites, the goods and the sum
	/// to pay with its VAT.
	/// </summary>
	public class BillDocument : BaseDocumentForExpenseDoc
	{
		private readonly ShippingDoc shippingDoc;
		private readonly WaybillSettings waybillSettings;

		public BillDocument(ShippingDoc shippingDoc, Settings settings) : base(shippingDoc)
		{
			Name = "Счет на оплату";
			this.shippingDoc = shippingDoc;
			// The seller's settings are read once here and may be null, hence the ?. below; a null
			// prints as empty text inside the interpolated strings.
			waybillSettings = StockDocPrint.GetWaybillSettings(settings, shippingDoc.Address);
		}

		protected override void BuildDoc()
		{
			var seller = waybillSettings;
			Block($"Банк получателя: {seller?.Bank}    БИК: {seller?.Bik}    Сч. №: {seller?.KorrAccount}");
			Block($"Получатель: {seller?.FullName}    ИНН: {seller?.Inn}    КПП: {seller?.Kpp}    Сч. №: {seller?.Account}");
			// The external number is preferred and NumberDoc is the fallback.
			Header($"Счет на оплату № {shippingDoc.ExternalNumberdoc ?? shippingDoc.NumberDoc} от {shippingDoc.AccountingDate:d}");
			Block($"Поставщик: {StockDocPrint.Organization(seller, shippingDoc.Address)}, ИНН {seller?.Inn}, КПП {seller?.Kpp}");
			var buyer = shippingDoc.ShipTo;
			// With ShipTo set the buyer's organisation requisites print; otherwise only the name
			// of the ship-to address prints.
			Block(buyer != null
				? $"Покупатель: {buyer.OrgFullName}, ИНН {buyer.Inn}, КПП {buyer.Kpp}, {buyer.Address}"
				: $"Покупатель: {shippingDoc.ShipToAddress?.NameExt}");

			// Quantity, price and sums come from the ITorg12Line view of the lines, the same view
			// the totals below use.
			var lines = shippingDoc.Lines.Cast<ITorg12Line>().ToArray();
			var columns = new[] {
				new PrintColumn("№", 30),
				new PrintColumn("Товар", 330),
				new PrintColumn("Кол-во", 60),
				new PrintColumn("Ед.", 40),
				new PrintColumn("Цена", 80),
				new PrintColumn("Сумма", 90),
			};
			var rows = shippingDoc.Lines.Select((x, i) => new object[] {
				i + 1,
				x.Product + (string.IsNullOrEmpty(x.Producer) ? "" : ", " + x.Producer),
				((ITorg12Line)x).NormalizedQuantity,
				x.Stock?.Unit ?? "шт",
				((ITorg12Line)x).Price,
				((ITorg12Line)x).Sum
			});
			// The widths add up to 630 units and are not scaled by NotmalizeWidth here.
			BuildTable(rows, columns);

			var sum = lines.Sum(x => x.Sum);
			// A line with no NdsAmount counts as 0; when the total VAT is 0, the "Без налога
			// (НДС)" line prints instead.
			var nds = lines.Sum(x => x.NdsAmount ?? 0);
			Block($"Итого: {sum:0.00}").TextAlignment = TextAlignment.Right;
			Block(nds != 0 ? $"В том числе НДС: {nds:0.00}" : "Без налога (НДС)").TextAlignment = TextAlignment.Right;
			// The total to pay equals the Итого sum, so VAT is shown as included, not added.
			Block($"Всего к оплате: {sum:0.00}").TextAlignment = TextAlignment.Right;
			Block($"Всего наименований {lines.Length}, на сумму {sum:0.00} руб.");
			Block(RusCurrency.Str((double)sum));
			Block(StockDocPrint.Signature("Руководитель", seller?.Director));
			Block(StockDocPrint.Signature("Бухгалтер", seller?.Accountant));
		}
	}
}
