using System;
using System.Collections.Generic;
using System.Linq;
using Common.NHibernate;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Inventory;
using Xunit;
using App = DrateMex.Net.Client.Models.App;

namespace DrateMex.Net.Tests
{
	// The goods reports through their screens' own queries, on a lot on hand at the start (a snapshot), a check
	// that sold 3 of it and a write-off of 2, made as the cash desk and the write-off screen make them.
	[Collection("Database")]
	public class GoodsReportTests
	{
		private readonly Env env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
		private readonly Address address = new Address { Name = "Аптека на Ленина" };
		private readonly App app = new App { Id = 5 };
		private readonly Login login = new Login { Id = 3, Name = "Иванова" };
		private readonly Stock stock;

		public GoodsReportTests()
		{
			login.ActiveApp = app;
			// 10 on hand at supplier 60, retail 100: opening 600 / 1000.
			stock = new Stock { Address = address, Product = "Аспирин", Quantity = 10, SupplierCost = 60, RetailCost = 100, Status = StockStatus.Available };
			env.Session(s => { s.Save(address); s.Save(stock); }).Wait();
		}

		private void SellAndWriteOff()
		{
			var check = new Check { Address = address, Date = DateTime.Now, CheckType = CheckType.SaleBuyer, Clerk = login.Name };
			check.Lines.Add(new CheckLine(stock, 3) { Doc = check });
			check.UpdateStat(true);
			check.Status = CheckStatus.Closed;
			env.Session(s => {
				check.Create(s, app, login);
				foreach (var line in check.Lines) {
					s.Save(line);
					var (action, log) = line.UpdateStock();
					s.SaveNotNull(action);
					s.SaveNotNull(log);
					s.Update(line.Stock);
				}
			}).Wait();
			var writeoff = new WriteoffDoc(address, app, login);
			env.Execute(s => writeoff.Create(s, app, login, true)).Wait();
			env.Session(s => {
				var loaded = s.Load<WriteoffDoc>(writeoff.Id);
				var (line, log, reserve) = loaded.AddLine(s.Get<Stock>(stock.Id), 2);
				s.Save(line);
				s.Save(log);
				s.Save(reserve);
				loaded.PostWithNewQuantities(s, login, null);
			}).Wait();
		}

		private static List<Selectable<Address>> Selected(Address address, bool selected) => new List<Selectable<Address>> { new Selectable<Address>(address) { IsSelected = selected } };

		private static (decimal?, decimal?) Sums(IEnumerable<GoodsReportLine> rows, string description)
			=> rows.Where(x => x.Description?.Trim() == description).Select(x => (x.SupplierSum, x.RetailSum)).Single();

		[Fact]
		public void Goods_report_by_movement_date_gives_balances_sales_and_writeoff()
		{
			env.Session(s => s.Save(new StockSnapshoot { StockId = stock.Id, Date = DateTime.Today, Quantity = 10 })).Wait();
			SellAndWriteOff();
			var report = new GoodsReport { Addresses2 = { Value = Selected(address, true) } };
			report.Begin.Value = report.End.Value = DateTime.Today;

			report.Generate().Wait();

			var rows = report.Items.Value;
			Assert.Equal((600m, 1000m), Sums(rows, "Остаток на начало периода"));
			// Sales 3 x 60 / 3 x 100; write-off 2 x 60 / 2 x 100; issues 180 + 120 / 300 + 200.
			Assert.Equal((180m, 300m), Sums(rows, "Продажи по кассе"));
			Assert.Equal((120m, 200m), rows.Where(x => x.Document == "Списание").Select(x => (x.SupplierSum, x.RetailSum)).Single());
			Assert.Equal((300m, 500m), Sums(rows, "Итого по расходу"));
			Assert.Equal((0m, 0m), Sums(rows, "Итого по приходу"));
		}
	}
}
