/*
 * Prints a TORG-12 consignment note in landscape for any document that is both ITorg12Doc and
 * ICanBePosted. The constructor looks up the waybill requisites for the document's address and
 * puts a Torg12Settings built from them into Settings. BuildDoc reads the parties back from
 * Settings, so any change made there between construction and building is what gets printed. The
 * given lines form a table with a totals row, followed by the total in words and five signature
 * lines, the first three filled with the director, the accountant and the login name when they are
 * known.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Consignment note TORG-12 of an outgoing document (shipping, return). The parties shown are
	/// in Settings (Torg12Settings), which the caller and the user may change before printing;
	/// number replaces the document's own number when given (e.g. the external number).
	/// </summary>
	public class Torg12Document<T> : BaseDocumentForExpenseDoc where T : ITorg12Doc, ICanBePosted
	{
		private readonly T torgDoc;
		private readonly List<ITorg12Line> lines;
		private readonly WaybillSettings waybillSettings;
		private readonly Login login;
		private readonly string number;

		public Torg12Document(T doc, List<ITorg12Line> lines, Settings settings, Login login, string number = null) : base(doc)
		{
			Name = "Товарная накладная ТОРГ-12";
			torgDoc = doc;
			this.lines = lines;
			this.login = login;
			this.number = number;
			waybillSettings = StockDocPrint.GetWaybillSettings(settings, doc.Address);
			// BuildDoc casts Settings back to Torg12Settings, so Settings must keep that type
			// until the document is built.
			Settings = new Torg12Settings(waybillSettings);
		}

		protected override void BuildDoc()
		{
			Landscape();
			var settings = (Torg12Settings)Settings;
			Block("Унифицированная форма № ТОРГ-12").TextAlignment = TextAlignment.Right;
			Block($"Грузоотправитель: {settings.From}");
			Block($"Структурное подразделение: {settings.Address}");
			Block($"Грузополучатель: {settings.To}");
			Block($"Поставщик: {settings.Supplier}");
			Block($"Плательщик: {settings.Payer}");
			Block($"Основание: {settings.Reason}");
			// A number passed to the constructor replaces the document's own number, and it is
			// used only in this title.
			Header($"ТОВАРНАЯ НАКЛАДНАЯ № {number ?? torgDoc.NumberDoc} от {torgDoc.Date:d}").TextAlignment = TextAlignment.Center;

			var columns = new[] {
				new PrintColumn("№", 30),
				new PrintColumn("Товар", 230),
				new PrintColumn("Серия", 80),
				new PrintColumn("Срок годности", 70),
				new PrintColumn("Сертификат", 110),
				new PrintColumn("Кол-во", 55),
				new PrintColumn("Цена", 65),
				new PrintColumn("Сумма без НДС", 75),
				new PrintColumn("НДС, %", 45),
				new PrintColumn("Сумма НДС", 65),
				new PrintColumn("Сумма с НДС", 75),
			};
			// The producer is added after a comma only when it is present, and an absent expiry
			// date leaves its cell empty.
			var rows = lines.Select((x, i) => new object[] {
				i + 1,
				x.Product + (string.IsNullOrEmpty(x.Producer) ? "" : ", " + x.Producer),
				x.SerialNumber,
				x.Exp?.ToShortDateString(),
				x.Certificates,
				x.NormalizedQuantity,
				x.Price,
				x.SumWithoutTax,
				x.Nds,
				x.NdsAmount,
				x.Sum
			}).ToList();
			// Lines without a VAT amount count as zero in the VAT total, while the other totals
			// add the values as they are.
			rows.Add(new object[] { null, "Итого", null, null, null, lines.Sum(x => x.NormalizedQuantity), null,
				lines.Sum(x => x.SumWithoutTax), null, lines.Sum(x => x.NdsAmount ?? 0), lines.Sum(x => x.Sum) });
			BuildTable(rows, columns);

			var sum = lines.Sum(x => x.Sum);
			Block($"Товарная накладная содержит порядковых номеров записей: {lines.Count}");
			Block($"Всего отпущено на сумму: {RusCurrency.Str((double)sum)}");
			Block(StockDocPrint.Signature("Отпуск разрешил", waybillSettings?.Director));
			Block(StockDocPrint.Signature("Главный бухгалтер", waybillSettings?.Accountant));
			// The person who released the goods is the login's name, and the line is left blank
			// when no login is given.
			Block(StockDocPrint.Signature("Отпуск груза произвел", login?.Name));
			Block(StockDocPrint.Signature("Груз принял"));
			Block(StockDocPrint.Signature("Груз получил грузополучатель"));
		}
	}
}
