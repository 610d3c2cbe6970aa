using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.NHibernate;
using Common.Tools;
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
	// The stock reports through their screens' own queries, on lots, checks and documents made by the program's models.
	[Collection("Database")]
	public class StockReportTests
	{
		private readonly Env env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
		private readonly Address address = new Address { Name = "Аптека 1", PharmCode = "01" };
		private readonly Address other = new Address { Name = "Аптека 2" };
		private readonly App app = new App { Id = 12 };
		private readonly Login login = new Login { Id = 3, Name = "Иванова" };
		private readonly Dictionary<string, Guid> products = new Dictionary<string, Guid>();
		private static readonly DateTime Today = DateTime.Today;

		public StockReportTests()
		{
			login.ActiveApp = app;
			env.Session(s => { s.Save(address); s.Save(other); }).Wait();
		}

		// The screen's address list with only the first address ticked.
		private List<Selectable<Address>> Ticked() => new List<Selectable<Address>> { new Selectable<Address>(address), new Selectable<Address>(other) { IsSelected = false } };

		private Stock Lot(string product, decimal quantity, decimal retailCost, Action<Stock> set = null)
		{
			if (!products.ContainsKey(product))
				products[product] = Guid.NewGuid();
			var stock = new Stock { Address = address, Product = product, ProductGuidId = products[product], CatalogGuidId = Guid.NewGuid(),
				Status = StockStatus.Available, Quantity = quantity, RetailCost = retailCost, SupplierCost = retailCost / 2, DocumentDate = Today };
			set?.Invoke(stock);
			env.Session(s => s.Save(stock)).Wait();
			return stock;
		}

		// A check closed at the given time as Frontend.CloseCheck writes it.
		private void Close(DateTime at, CheckType type, params (Stock stock, uint quantity)[] lines)
		{
			var check = new Check { Address = address, CheckType = type, Clerk = login.Name, Status = CheckStatus.Closed };
			foreach (var (stock, quantity) in lines)
				check.Lines.Add(new CheckLine(stock, quantity) { Doc = check });
			check.UpdateStat(true);
			SystemTime2.Now = () => at;
			try {
				env.Session(s => {
					check.Create(s, app, login);
					foreach (var line in check.Lines) {
						s.SaveOrUpdate(line);
						var (action, log) = line.UpdateStock();
						s.SaveNotNull(action);
						s.SaveNotNull(log);
						s.Update(line.Stock);
					}
				}).Wait();
			}
			finally {
				SystemTime2.Now = () => DateTime.Now;
			}
		}

		[Fact]
		public void Unsold_goods_are_the_lots_received_before_the_days_with_the_last_receipt_and_group()
		{
			var analgin = Lot("Анальгин", 3, 100, x => { x.DocumentDate = Today.AddDays(-40); x.ProducerId = 5; x.WaybillNumber = "W1"; });
			Lot("Анальгин", 2, 110, x => { x.DocumentDate = Today.AddDays(-10); x.ProducerId = 5; x.WaybillNumber = "W2"; });
			var catalog = new Catalog("Вата 100г");
			var cotton = new Product(catalog);
			products["Вата"] = cotton.GuidId;
			Lot("Вата", 5, 20.5m, x => { x.DocumentDate = Today.AddDays(-45); x.WaybillNumber = "W3"; x.ControlBatch = true; });
			Lot("Бинт", 0, 30, x => x.DocumentDate = Today.AddDays(-60));
			Lot("Йод", 1, 40, x => { x.DocumentDate = Today.AddDays(-50); x.Address = other; });
			env.Session(s => {
				s.Save(catalog);
				s.Save(cotton);
				var (pain, dressing) = (new ProductGroup { Name = "Обезболивающие" }, new ProductGroup { Name = "Перевязка" });
				s.Save(pain);
				s.Save(dressing);
				s.Save(new ProductGroupItem { Group = pain, ProductId = analgin.ProductGuidId, ProducerId = 5 });
				s.Save(new ProductGroupItem { Group = dressing, ProductId = analgin.ProductGuidId, ProducerId = 6 });
				s.Save(new ProductGroupItem { Group = dressing, CatalogId = catalog.GuidId });
			}).Wait();
			var report = new UnsoldGoodsReport();
			report.Addresses2.Value = Ticked();

			var rows = env.Query(report.LoadData).Result.OrderBy(x => x.Product).ToList();

			// Older than 30 days with rest: Анальгин 3 x 100 (last in 2 x 110 = 220 on day -10), Вата 5 x 20.50 = 102.50.
			Assert.Equal(new[] {
				("01 Аптека 1", "Анальгин", 3m, 300m, 2m, 220m, Today.AddDays(-10), "W2", "Обезболивающие"),
				("01 Аптека 1", "Вата", 5m, 102.50m, 5m, 102.50m, Today.AddDays(-45), "W3", "Перевязка"),
			}, rows.Select(x => (x.AddressName, x.Product, x.RestQuantity, x.RestRetailSum, x.LastInQuantity.Value, x.LastInRetailSum.Value, x.LastInDate.Value, x.LastInWaybillNumberDoc, x.GroupName)));
			// Total: 3 + 5, 300 + 102.50.
			var total = UnsoldGoodsLine.MakeTotal(rows).Single();
			Assert.Equal((8m, 402.50m), (total.RestQuantity, total.RestRetailSum));

			report.SearchBehavior.SearchText.Value = "перевяз";
			report.SearchBehavior.Search();
			Assert.Equal(new[] { "Вата" }, env.Query(report.LoadData).Result.Select(x => x.Product));
			report.SearchBehavior.SearchText.Value = "";
			report.SearchBehavior.Search();
			report.ControlBatch.Value = true;
			Assert.Equal(new[] { "Вата" }, env.Query(report.LoadData).Result.Select(x => x.Product));
			report.Addresses2.Value[0].IsSelected = false;
			Assert.Empty(env.Query(report.LoadData).Result);
		}
	}
}
