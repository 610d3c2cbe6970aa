/*
 * Prints a return package label. The constructor swaps in a paragraph style with a larger font,
 * based on the previous one. BuildDoc then writes the sender, receiver, document, supplier
 * waybills and counts.
 */
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Label put on the package of a return: sender, receiver, the document and what the package
	/// holds, in large print.
	/// </summary>
	public class ReturnLabel : BaseDocumentForExpenseDoc
	{
		private readonly ReturnDoc returnDoc;
		private readonly WaybillSettings waybillSettings;

		public ReturnLabel(ReturnDoc doc, Settings settings) : base(doc)
		{
			returnDoc = doc;
			waybillSettings = StockDocPrint.GetWaybillSettings(settings, doc.Address);
			// The new style is based on the old BlockStyle and adds only a font size of 16. It is
			// set in the constructor, before BuildDoc runs.
			BlockStyle = new Style(typeof(Paragraph), BlockStyle) {
				Setters = { new Setter(TextElement.FontSizeProperty, 16d) }
			};
		}

		protected override void BuildDoc()
		{
			Header("ВОЗВРАТ").TextAlignment = TextAlignment.Center;
			Block($"От кого: {StockDocPrint.Organization(waybillSettings, returnDoc.Address)}");
			Block($"Кому: {StockDocPrint.Receiver(returnDoc)}");
			Block($"Документ: возврат поставщику № {returnDoc.NumberDoc} от {returnDoc.Date:d}");
			// Only distinct, non-empty waybill numbers are listed, and the paragraph is left out
			// when there are none.
			var waybills = returnDoc.Lines.Select(x => x.Stock?.WaybillNumber).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray();
			if (waybills.Length > 0)
				Block($"Накладные поставщика: {string.Join(", ", waybills)}");
			// Наименований counts lines, while упаковок sums the lines' normalized quantities.
			Block($"Наименований: {returnDoc.Lines.Count}, упаковок: {returnDoc.Lines.Sum(x => x.NormalizedQuantity)}");
			Block($"Сумма: {returnDoc.Lines.Sum(x => x.SupplierSum):0.00} руб.");
			Block(StockDocPrint.Signature("Упаковал"));
		}
	}
}
