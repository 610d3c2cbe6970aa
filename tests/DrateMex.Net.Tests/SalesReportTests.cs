using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using Caliburn.Micro;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;
using Common.Tools;
using Xunit;
using App = DrateMex.Net.Client.Models.App;

namespace DrateMex.Net.Tests
{
	// The sales reports through their screens: opened as the shell opens them (addresses, then Load, then the
	// first build), on checks closed by the till (Till.cs).
	[Collection("Database")]
	public class SalesReportTests : IDisposable
	{
		private readonly List<SlimScreen> screens = new List<SlimScreen>();
		private static readonly DateTime Day = new DateTime(2024, 3, 4);
		private readonly Env env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
		private readonly Address a = new Address { Name = "Аптека 1", Available = true };
		private readonly Address b = new Address { Name = "Аптека 2", Available = true };
		private readonly App app = new App { Id = 7 };
		private readonly Login login = new Login { Id = 1, Name = "Иванова" };
		private readonly Frontend till;

		public SalesReportTests()
		{
			till = Till.Open(env, app, login);
			env.Session(s => { s.Save(a); s.Save(b); }).Wait();
		}

		private Stock NewStock(Address address, string product, decimal retail, decimal supplier, decimal markup = 0)
		{
			var stock = new Stock { Address = address, Product = product, ProductGuidId = Guid.NewGuid(), Status = StockStatus.Available,
				Quantity = 100, RetailCost = retail, SupplierCost = supplier, RetailMarkup = markup };
			env.Session(s => s.Save(stock)).Wait();
			return stock;
		}

		private Check Sell(DateTime date, Action<Check> setup, params (Stock stock, uint quantity)[] lines) => till.Close(date, CheckType.SaleBuyer, setup, lines);

		// Frontend.ReturnCheck (F4) of the whole sale, picked in its list, at the sale's address.
		private Check Return(Check sale, DateTime date)
		{
			till.Address = sale.Address;
			foreach (var result in till.ReturnCheck())
				if (result is DialogResult dialog && dialog.Model is SelectReturnCheck select) {
					select.CurrentItem.Value = sale;
					select.EnterItem();
				}
				else
					((TaskResult)result).Task.Wait();
			return till.CloseAt(till.Check.Value, date);
		}

		// Opens the screen as the shell does (its addresses, Load, the first build); closed with the test.
		private T Open<T>(T screen, Func<T, bool> loaded) where T : SlimScreen
		{
			screens.Add(screen);
			((IActivate)screen).Activate();
			Assert.True(SpinWait.SpinUntil(() => loaded(screen), TimeSpan.FromSeconds(15)), "the screen did not load");
			return screen;
		}

		public void Dispose()
		{
			foreach (var screen in screens)
				((IDeactivate)screen).Deactivate(true);
		}

		// The screen's own reload, once it has come to the state wanted.
		private static T Next<T>(NotifyValue<T> items, Func<T, bool> ready) where T : class
			=> items.Where(x => x != null && ready(x)).Timeout(TimeSpan.FromSeconds(15)).FirstAsync().Wait();

		[Fact]
		public void Markup_report_gives_sales_and_receipts_per_address_and_day_with_totals()
		{
			var (aspirin, bandage) = (NewStock(a, "Аспирин", 100, 60), NewStock(b, "Бинт", 50, 40));
			Sell(Day, null, (aspirin, 2));
			Return(Sell(Day.AddHours(10), null, (aspirin, 1)), Day.AddHours(11));
			Sell(Day.AddHours(12), null, (bandage, 1));
			Sell(Day.AddDays(2), null, (aspirin, 1));
			foreach (var (date, quantity) in new[] {(Day, 2m), (Day.AddDays(1), 3m)}) {
				var waybill = new Waybill { Address = a, AddressName = a.Name, DocumentDate = date, IsCreatedByUser = true };
				waybill.Lines.Add(new WaybillLine { Waybill = waybill, Product = "Аспирин", Quantity = quantity, SupplierCost = 100, RetailCost = 130 });
				waybill.Calculate(null);
				env.Session(s => { s.Save(waybill); s.Save(waybill.Lines[0]); }).Wait();
			}
			var report = Open(new MarkupReport(), x => x.Addresses2.Value.Count == 2);
			report.Begin.Value = Day;
			report.End.Value = Day.AddDays(1);

			var rows = env.Query(report.Build).Result;

			string Row(MarkupReportLine x) => $"{x.AddressName} {x.Date:dd} {x.SupplySumOut:0}/{x.SummOut:0}/{x.DocCountOut} {x.MarkupPercentOut:0.00}"
				+ $" {x.SupplySumIn:0}/{x.SummIn:0}/{x.DocCountIn} {x.MarkupPercentIn:0.00}";
			// Out: 2 x (60/100) + 1 x (60/100) - its return, 3 checks; the 6th (End + 1) is left out; markup 80/120 = 66.67 %.
			// In: waybills 2 and 3 x (100/130), markup 30 %; the totals add the rows, the percent is taken again.
			Assert.Equal(new[] {
				"Аптека 1 04 120/200/3 66.67 200/260/1 30.00",
				"Аптека 1 05 //  300/390/1 30.00",
				"Итого по Аптека 1  120/200/3 66.67 500/650/2 30.00",
				"Аптека 2 04 40/50/1 25.00 // ",
				"Итого по Аптека 2  40/50/1 25.00 0/0/0 ",
				"Итого  160/250/4 56.25 500/650/2 30.00",
			}, rows.Select(Row));
			// An address left out of the filter loses its rows and its share of the total.
			report.Addresses2.Value[1].IsSelected = false;
			Assert.Equal("Итого  120/200/3 66.67 500/650/2 30.00", Row(env.Query(report.Build).Result.Last()));
		}

		[Fact]
		public void Cashiers_report_sums_each_cashier_and_shares_the_total_only_over_those_ticked()
		{
			var (ivanova, petrova) = (new Cashier { Name = "Иванова" }, new Cashier { Name = "Петрова" });
			env.Session(s => { s.Save(ivanova); s.Save(petrova); }).Wait();
			var (aspirin, bandage) = (NewStock(a, "Аспирин", 100, 60), NewStock(a, "Бинт", 50, 40));
			login.Id = ivanova.Id;
			Sell(Day, x => x.Lines[1].Priority = 1, (aspirin, 1), (bandage, 2));
			Sell(Day.AddHours(1), null, (aspirin, 1));
			login.Id = petrova.Id;
			Sell(Day.AddHours(2), x => x.Lines[0].Priority = 1, (aspirin, 1));
			Program.ConfigureLogging(env.Config);
			var shell = new ShellViewModel(env);
			var report = Open(new CashiersReport { Shell = shell }, x => x.Cashiers.Value != null);
			report.Begin.Value = Day;
			report.End.Value = Day;

			var rows = Next(report.Items, x => x.Count == 2);

			string Row(CashiersReportLine x) => $"{x.Cashier} {x.CheckCount} {x.CheckLineCount} {x.Quantity:0} {x.RevenueSum:0} {x.SupplierSum:0}"
				+ $" {x.MarkupSum:0} {x.MarkupPercent:0.00} {x.AverageCheckSum:0.00} {x.ParticipationPercentage:0} {x.PrioritySum:0} {x.PriorityParticipationPercentage:0}";
			// Иванова: 2 checks, 3 lines, 4 packs, 100 + 2 x 50 + 100 = 300 on 60 + 80 + 60 = 200, markup 100 = 33.33 % of
			// revenue; 300 of 400 = 75 %; priority 100 of 200. Петрова: 100 on 60. Total: markup 140 / revenue 400, as in the lines.
			Assert.Equal(new[] { "Иванова 2 3 4 300 200 100 33.33 150.00 75 100 50", "Петрова 1 1 1 100 60 40 40.00 100.00 25 100 50" },
				rows.OrderBy(x => x.Cashier).Select(Row));
			Assert.Equal("ИТОГО 3 4 5 400 260 140 35.00 133.33 100 200 100", Row(report.Total.Value.Single()));
			// The drill-down: Иванова's goods (2 x 100 on 60, 2 x 50 on 40), then the lines of one of them.
			report.CurrentItem.Value = rows.Single(x => x.Cashier == "Иванова");
			report.EnterItem();
			// The shell (not started here) conducts the screen; activated as an active shell activates it.
			var sales = Open((SaleCashiers)shell.ActiveItem, x => true);
			var goods = Next(sales.Lines, x => x.Count == 2);
			Assert.Equal(new[] { "Аспирин 2 200 120", "Бинт 2 100 80" }, goods.Select(x => $"{x.Product} {x.Quantity} {x.RetailSum:0} {x.SupplySum:0}"));
			// The totals row comes from another subscriber of Lines: waited for itself.
			Assert.Equal(300m, Next(sales.Stat, x => x.Single().RetailSum.Value != 0).Single().RetailSum.Value);
			sales.CurrentLine.Value = goods[1];
			sales.EnterLines();
			var lines = Next(Open((SaleCashierDetails)shell.ActiveItem, x => true).Lines, x => x.Count > 0);
			Assert.Equal(new[] { "Бинт 2 100" }, lines.Select(x => $"{x.Product} {x.Quantity:0} {x.RetailSum:0}"));
			// With Петрова left out the shares of the rest are summed, not set to 100.
			report.Cashiers.Value.Single(x => x.Item == petrova.Id).IsSelected = false;
			Next(report.Items, x => x.Count == 1);
			Assert.Equal("ИТОГО 2 3 4 300 200 100 33.33 150.00 100 100 50", Row(report.Total.Value.Single()));
		}

		[Fact]
		public void Doctor_report_sums_the_prescription_checks_of_each_doctor()
		{
			var (ivanov, petrov) = (new Doctor("Иванов И.И."), new Doctor("Петров П.П."));
			env.Session(s => { ivanov.Save(s); petrov.Save(s); }).Wait();
			var (aspirin, bandage) = (NewStock(a, "Аспирин", 100, 60, 40), NewStock(a, "Бинт", 50, 40, 25));
			Sell(Day.AddHours(9), x => x.Doctor = ivanov, (aspirin, 2));
			Sell(Day.AddHours(10), x => x.Doctor = ivanov, (bandage, 1), (aspirin, 1));
			Sell(Day.AddHours(11), x => x.Doctor = petrov, (aspirin, 1));
			Sell(Day.AddHours(12), null, (aspirin, 1));
			Sell(Day.AddDays(1), x => x.Doctor = petrov, (aspirin, 1));
			var report = Open(new RpDoctorGrp(), x => x.Addresses2.Value.Count == 2);
			report.Begin.Value = Day;
			report.End.Value = Day;

			var rows = env.Query(report.Build).Result;

			// Иванов: 2 checks, 200 + 150 on 120 + 100; markup the mean of the checks' mean line markups: (40 + 32.5) / 2.
			Assert.Equal(new[] { "Иванов И.И. 2 350 220 36.25", "Петров П.П. 1 100 60 40.00" },
				rows.OrderBy(x => x.DoctorName).Select(x => $"{x.DoctorName} {x.ChecksCount} {x.RetailSum:0} {x.SupplySum:0} {x.RetailMarkup:0.00}"));
			foreach (var address in report.Addresses2.Value)
				address.IsSelected = false;
			Assert.Empty(env.Query(report.Build).Result);
		}

		[Fact]
		public void Bonus_card_report_gives_each_card_its_accruals_payments_and_spending_in_the_period()
		{
			var type = new DiscountType(a, Rounding.None) {
				Name = "Бонусы", IsActive = true, DiscountAlgorithmId = DiscountAlgorithmEnum.Bonus,
				BonusAccuralValue = 100, BonusPaymentValue = 0.5m, BonusPercentPayment = 20, BonusValidDays = 30,
			};
			env.Session(s => { s.Save(type); s.Save(new BonusCard(type, a, "2000000000015", "Иванов") { Amount = 300 }); }).Wait();
			var (aspirin, bandage) = (NewStock(a, "Аспирин", 200, 120), NewStock(a, "Бинт", 100, 60));
			void Card(Check check, decimal points)
			{
				check.BonusCard = env.Query(s => BonusCard.Find(s, "2000000000015")).Result;
				check.BonusCard.AmountTemp = points;
				check.BonusCard.Apply(check);
			}
			Sell(Day.AddDays(-1), x => Card(x, 0), (bandage, 1));
			Sell(Day, x => Card(x, 100), (aspirin, 2), (bandage, 1));
			Sell(Day.AddDays(1), x => Card(x, 0), (bandage, 1));
			var report = Open(new BonusCardReport(), x => x.AddressSelector.Value != null);
			report.Begin.Value = Day;
			report.End.Value = Day.AddDays(1);

			var card = env.Query(report.LoadItems).Result.Single();

			// 100 points = 50 off the 500 check: paid 450 + 100, accrued 4 + 1 (the 3rd's 1 is before the period);
			// the balance is the card's: 300 + 1 - 100 + 4 + 1; valid 30 days from the first accrual in the period.
			Assert.Equal(("2000000000015", 5m, 550m, 50m, 206m, Day.AddDays(30)), (card.Barcode, card.AmountAll, card.Sum, card.SpentAll, card.Amount, card.ValidDate));
			Assert.Equal("Бонусы", card.DiscountType.Name);
		}

		[Fact]
		public void Discount_report_sums_discounted_checks_per_address_and_type()
		{
			var type = new DiscountType(a, Rounding.None) { Name = "Скидка 10 %", IsActive = true, DiscountAlgorithmId = DiscountAlgorithmEnum.Fix, DiscountValue = 10 };
			var (first, second) = (new DiscountCard(type, a, "1001", "Иванов"), new DiscountCard(type, a, "1002", "Петров"));
			env.Session(s => { s.Save(type); s.Save(first); s.Save(second); }).Wait();
			var aspirin = NewStock(a, "Аспирин", 100, 60);
			Sell(Day, x => x.ApplyDiscountCard(first), (aspirin, 2));
			Sell(Day.AddHours(1), x => x.ApplyDiscountCard(first), (aspirin, 1));
			Sell(Day.AddHours(2), x => x.ApplyDiscountCard(second), (aspirin, 1));
			Sell(Day.AddHours(3), null, (aspirin, 1));
			var report = Open(new DiscountReport(), x => x.Addresses2.Value.Count == 2);
			report.Begin.Value = Day;
			report.End.Value = Day;

			var rows = env.Query(report.LoadData).Result;

			// 3 checks with a discount by 2 cards: 400 retail, 10 % off = 40, 360 paid; the undiscounted ones are left out.
			Assert.Equal(new[] { "Аптека 1 Скидка 10 % 3 2 400 40 360 10.00", "Итого  3 2 400 40 360 10.00" },
				rows.Select(x => $"{x.AddressName} {x.DiscountType} {x.ChecksCount} {x.CardsCount} {x.RetailSum:0} {x.DiscountSum:0} {x.Sum:0} {x.DiscountPercent:0.00}"));
		}
	}
}
