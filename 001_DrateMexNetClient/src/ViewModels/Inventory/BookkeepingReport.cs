/*
 * Writes two Excel books for the accounts. OK checks the address filter, the period and the
 * folder, then runs Export in one stateless session through Query. Export fills a receipts book
 * from accepted waybills and a sales book from checks summed per address and day, and Write saves
 * each book into Dir. The folder is tied to a session value, so it survives reopening the screen
 * while the program runs. The address choice is set up in Load and released on deactivation. After
 * the export, the receipts file is shown selected and the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using Dapper;
using NHibernate;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Export for the accounts: for the period and the chosen addresses, two .xls books in the chosen folder,
	/// the accepted waybills ("Приход") and the sales per address and day ("Продажи", returns subtracted).
	/// </summary>
	public class BookkeepingReport : SlimScreen
	{
		public BookkeepingReport()
		{
			DisplayName = "Выгрузка для бухгалтерии";
			// On any day of a month, Begin becomes the first day of the previous month and End its
			// last day, because the first of this month minus one day is that last day.
			var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
			// The previous month by default.
			Begin.Value = month.AddMonths(-1);
			End.Value = month.AddDays(-1);
			AddressSelector = new AddressSelector(this, "Все адреса");
			Dir.Value = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
		}

		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public AddressSelector AddressSelector { get; set; }
		public NotifyValue<string> Dir { get; set; }

		public override Task Load()
		{
			// Ties Dir to the value kept under this key, so a folder chosen earlier replaces the
			// constructor's default.
			SessionValue(Dir, "BookkeepingReport.Dir");
			AddressSelector.Init();
			return null;
		}

		protected override void OnDeactivate(bool close)
		{
			AddressSelector.OnDeactivate();
			base.OnDeactivate(close);
		}

		public void SelectDir()
		{
			// An unset folder opens the browser with an empty path. Cancelling leaves Dir
			// unchanged.
			using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = Dir.Value ?? "" }) {
				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					Dir.Value = dialog.SelectedPath;
			}
		}

		public async Task OK()
		{
			var addressIds = AddressSelector.GetActiveFilter().Select(x => x.Id).ToArray();
			if (addressIds.Length == 0) {
				Manager.Warning("Не выбран ни один адрес");
				return;
			}
			// Equal dates are accepted and export a single day.
			if (End.Value < Begin.Value) {
				Manager.Warning("Дата окончания периода раньше даты начала");
				return;
			}
			if (string.IsNullOrWhiteSpace(Dir.Value)) {
				Manager.Warning("Не указана папка для выгрузки");
				return;
			}
			// Both queries and both file writes run on the database scheduler. files[0] is the
			// receipts book.
			var files = await Query(s => Export(s, addressIds));
			await ExecuteAsync(new SelectResult(files[0]));
			TryClose();
		}

		public string[] Export(IStatelessSession session, uint[] addressIds)
		{
			// end is the day after End, so with the < comparisons the last day counts in full.
			// Begin and End on the same day give all 24 hours of that day.
			var args = new { begin = Begin.Value.Date, end = End.Value.Date.AddDays(1), addressIds };
			// Both file names carry this period. File.Create in Write replaces an existing book
			// with the same name in the folder.
			var period = $"{Begin.Value:yyyyMMdd}-{End.Value:yyyyMMdd}";
			Directory.CreateDirectory(Dir.Value);

			// Takes only shown waybills with Status 1 and an accept date in the period. The
			// document date is cut to the day, while the accept date keeps its time.
			var waybills = session.Connection.Query(@"
select a.Name as AddressName, w.SupplierName, w.ProviderDocumentId, w.DocumentDate, w.AcceptDate,
	w.Sum, w.TaxSum, w.RetailSum
from Waybills w
	join Addresses a on a.Id = w.AddressId
where w.Hidden = 0
	and w.Status = 1
	and w.AcceptDate >= @begin
	and w.AcceptDate < @end
	and w.AddressId in @addressIds
order by a.Name, w.AcceptDate", args)
				.Select(x => new object[] { x.AddressName, x.SupplierName, x.ProviderDocumentId, ((DateTime)x.DocumentDate).Date,
					x.AcceptDate, x.Sum, x.TaxSum, x.RetailSum });
			// The header order must match the order of the values in each row array above.
			var receipts = Write(ExcelExporter.ExportTable(new[] {
				"Адрес", "Поставщик", "Номер накладной", "Дата накладной", "Дата приема",
				"Сумма поставщика", "НДС", "Сумма розничная"
			}, waybills, 0), $"Приход {period}.xls");

			// A return (CheckType other than 0) counts with a minus sign.
			var checks = session.Connection.Query(@"
select date(c.Date) as Day, a.Name as AddressName,
	sum(case when c.CheckType = 0 then c.RetailSum else 0 end) as SaleRetailSum,
	sum(case when c.CheckType = 0 then 0 else c.RetailSum end) as ReturnRetailSum,
	sum(case when c.CheckType = 0 then 1 else -1 end * c.DiscountSum) as DiscountSum,
	sum(case when c.CheckType = 0 then 1 else -1 end * c.Sum) as Sum,
	sum(case when c.CheckType = 0 then 1 else -1 end * c.SupplySum) as SupplySum,
	sum(case when c.CheckType = 0 then 1 else -1 end * c.PaymentByCash) as PaymentByCash,
	sum(case when c.CheckType = 0 then 1 else -1 end * c.PaymentByCard) as PaymentByCard
from Checks c
	join Addresses a on a.Id = c.AddressId
where c.Status = 0
	and c.Hidden = 0
	and c.Date >= @begin
	and c.Date < @end
	and c.AddressId in @addressIds
group by date(c.Date), a.Id, a.Name
order by a.Name, date(c.Date)", args)
				.Select(x => new object[] { x.AddressName, ((DateTime)x.Day).Date, x.SaleRetailSum, x.ReturnRetailSum, x.DiscountSum,
					x.Sum, x.SupplySum, x.PaymentByCash, x.PaymentByCard });
			// Sales and returns at retail prices get separate, positive columns. The other sums
			// are net, with returns subtracted.
			var sales = Write(ExcelExporter.ExportTable(new[] {
				"Адрес", "Дата", "Продажи в розничных ценах", "Возвраты в розничных ценах", "Скидка",
				"Выручка", "Сумма в закупочных ценах", "Наличными", "Картой"
			}, checks, 0), $"Продажи {period}.xls");
			// OK depends on this order to show the receipts book.
			return new[] { receipts, sales };
		}

		private string Write(NPOI.HSSF.UserModel.HSSFWorkbook book, string name)
		{
			var filename = Path.Combine(Dir.Value, name);
			// The stream is closed after the write, so the file is complete before OK shows it.
			using (var file = File.Create(filename))
				book.Write(file);
			return filename;
		}
	}
}
