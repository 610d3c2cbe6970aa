using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels;
using Common.NHibernate;
using Common.Tools;
using NHibernate.Linq;
using Xunit;

namespace DrateMex.Net.Tests
{
	// The cash desk beneath its screens: Frontend and Checkout are SlimScreens that Mono cannot load, so the check is
	// built, paid and closed by the calls they make (Frontend.NewCheck/AddStock/CloseCheck/ReturnCheck, Checkout.Pay),
	// on the devices Devices picks with Config.EmulateDevices.
	[Collection("Database")]
	public class CashDeskTests
	{
		private Client.Config.Config config;
		private Env env;
		private readonly Address address = new Address(1, "Аптека на Ленина");
		private readonly Client.Models.App app = new Client.Models.App { Id = 7 };
		private readonly Login login = new Login { Id = 3, Name = "Кассир" };

		private void Start()
		{
			config = TestDatabase.FreshConfig();
			config.EmulateDevices = true;
			env = AppBootstrapper.InitDatabase(config);
			env.Settings.Value.CheckPrintingType = CheckPrintingType.AtolKKMv10;
			env.Settings.Value.TerminalType = BankTerminalType.Gazprombank;
			env.Session(s => s.Save(address)).Wait();
		}

		private Stock NewStock(string product, decimal retailCost, decimal quantity, bool vitallyImportant = false)
		{
			var stock = new Stock {
				Product = product, ProductGuidId = Guid.NewGuid(), CatalogGuidId = Guid.NewGuid(), Address = address,
				Status = StockStatus.Available, Quantity = quantity, RetailCost = retailCost, SupplierCost = retailCost / 2,
				VitallyImportant = vitallyImportant,
			};
			env?.Session(s => s.Save(stock)).Wait();
			return stock;
		}

		// Frontend.NewCheck and AddStock.
		private Check NewCheck(params (Stock stock, uint quantity)[] lines)
		{
			var check = new Check {
				Address = address, Date = SystemTime2.Now(), CheckType = CheckType.SaleBuyer, Clerk = login.Name,
				Rounding = env?.Settings.Value.CheckRounding ?? Rounding.None,
			};
			foreach (var (stock, quantity) in lines)
				check.Lines.Add(new CheckLine(stock, quantity) { Doc = check });
			check.UpdateStat(true);
			return check;
		}

		// Checkout.Pay, then Frontend.CloseCheck; returns the register's progress texts.
		private List<string> Close(Check check)
		{
			var steps = new List<string>();
			var kkm = Devices.CreateKKM(env.Settings.Value, env.LocalSettings.Value, config);
			var terminal = Devices.CreateTerminal(env.Settings.Value, env.LocalSettings.Value, config);
			if (terminal != null && check.PaymentByCard > 0)
				terminal.Process(check);
			kkm.Check(app, login, check, x => steps.Add(x.Text));
			check.Status = CheckStatus.Closed;
			env.Session(s => {
				check.Create(s, app, login);
				foreach (var line in check.Lines) {
					s.SaveOrUpdate(line);
					var (action, stockLog) = line.UpdateStock();
					s.SaveNotNull(action);
					s.SaveNotNull(stockLog);
					if (line.Stock != null)
						s.Update(line.Stock);
				}
				check.BonusCard?.Save(s, check);
				if (check.DiscountCard != null) {
					check.DiscountCard.UpdateDiscountValue(check.RetailSum, check.DiscountSum);
					s.Update(check.DiscountCard);
				}
			}).Wait();
			return steps;
		}

		private static decimal Db(string sql, object args = null)
		{
			using (var connection = TestDatabase.Open())
				return connection.ExecuteScalar<decimal>(sql, args);
		}

		[Fact]
		public void Sale_of_two_products_in_cash_is_printed_numbered_saved_and_moves_stock()
		{
			Start();
			var a = NewStock("Аспирин", 120.509m, 5);
			var b = NewStock("Бинт", 99.99m, 3);
			var check = NewCheck((a, 2), (b, 1));
			check.Payment = 500;
			var number = Emulator.Instance.Number;

			var steps = Close(check);

			Assert.Equal(new[] { "Начинаем печатать чек", "Печатаем позицию 'Аспирин'", "Печатаем позицию 'Бинт'" }, steps);
			Assert.Equal(KKMStatus.Printed, check.KKMStatus);
			Assert.Equal((number + 1).ToString(), check.KKMCheckNumber);
			Assert.Equal(340.99m, check.Sum);
			Assert.Equal(340.99m, check.PaymentByCash);
			Assert.Equal("7-00000001", check.NumberDoc);
			Assert.Equal(340.99m, Db("select Sum from Checks where Id = @Id and Status = 0 and LoginId = 3", check));
			Assert.Equal(2, Db("select count(*) from CheckLines where DocId = @Id", check));
			Assert.Equal(3, Db("select Quantity from Stocks where Id = @Id", a));
			Assert.Equal(2, Db("select Quantity from Stocks where Id = @Id", b));
			Assert.Equal(3, Db("select sum(Quantity) from StockActions"));
		}

		[Fact]
		public void Mixed_payment_goes_through_the_terminal_before_the_register_and_a_decline_prints_nothing()
		{
			Start();
			env.Settings.Value.CheckRounding = Rounding.To1_00;
			var check = NewCheck((NewStock("Аспирин", 120.50m, 5), 1));
			check.PaymentByCard = 100;
			check.UpdateStat(false);
			Assert.Equal(0.50m, check.SumRounding);
			Assert.Equal(20m, check.PaymentByCash);

			env.LocalSettings.Value.DebugTerminalFault = true;
			var e = Assert.Throws<TerminalException>(() => Close(check));
			Assert.Equal(521, e.ErrorCode);
			Assert.Equal(KKMStatus.None, check.KKMStatus);
			Assert.Equal(CheckStatus.Open, check.Status);

			env.LocalSettings.Value.DebugTerminalFault = false;
			Close(check);
			Assert.Equal(KKMStatus.Printed, check.KKMStatus);
			Assert.Equal(100m, Db("select PaymentByCard from Checks where Id = @Id", check));
		}

		[Fact]
		public void Register_fault_leaves_the_check_open_and_unsaved_and_the_next_try_prints_it_once()
		{
			Start();
			var stock = NewStock("Аспирин", 100m, 5);
			var check = NewCheck((stock, 1));
			var number = Emulator.Instance.Number;

			env.LocalSettings.Value.DebugKKMFault = true;
			Assert.Throws<KKMException>(() => Close(check));
			Assert.Equal(CheckStatus.Open, check.Status);
			Assert.Equal(number, Emulator.Instance.Number);
			Assert.Equal(0, Db("select count(*) from Checks"));
			Assert.Equal(5, Db("select Quantity from Stocks"));

			env.LocalSettings.Value.DebugKKMFault = false;
			Close(check);
			Assert.Equal((number + 1).ToString(), check.KKMCheckNumber);
			Assert.Equal(1, Db("select count(*) from Checks"));
			Assert.Equal(4, Db("select Quantity from Stocks"));
		}

		[Fact]
		public void Register_service_on_the_emulator_reports_and_records_cash_in_and_out()
		{
			Start();
			var kkm = Devices.CreateKKM(env.Settings.Value, env.LocalSettings.Value, config);
			Assert.Same(Emulator.Instance, kkm);

			// Kkt.KktService: X and Z reports, then the register first and the cash operation after it.
			kkm.XReport(app, login);
			kkm.ZReport(app, login);
			kkm.DepositCash(app, login, 500);
			env.Session(s => CashOperation.Deposit(s, login, address, 500)).Wait();
			kkm.WithdrawalCash(app, login, 200);
			env.Session(s => CashOperation.Withdrawal(s, login, address, 200)).Wait();

			Assert.Equal(new[] { "Withdrawal:200.00:3", "Deposite:-500.00:3" },
				env.Query(s => s.Query<CashOperation>().OrderBy(x => x.Type).ToList()).Result.Select(x => $"{x.Type}:{x.Amount:0.00}:{x.LoginId}"));
			env.Settings.Value.CheckPrintingType = CheckPrintingType.None;
			Assert.IsType<Nope>(Devices.CreateKKM(env.Settings.Value, env.LocalSettings.Value, config));
		}

		[Fact]
		public void Return_of_part_of_a_check_puts_the_part_back_and_keeps_the_sale()
		{
			Start();
			var stock = NewStock("Аспирин", 100m, 5);
			var sale = NewCheck((stock, 3));
			Close(sale);
			var loaded = env.Query(s => Check.Query(s).Where(x => x.Id == sale.Id).FetchMany(x => x.Lines).ThenFetch(x => x.Stock).ToList()[0]).Result;

			// Frontend.ReturnCheck
			var check = NewCheck();
			check.CheckType = CheckType.CheckReturn;
			check.OwnerCheck = loaded;
			foreach (var line in loaded.Lines) {
				var copy = line.Clone();
				copy.Doc = check;
				copy.ConfirmedQuantity = 0;
				copy.AvialibleReturn = line.Quantity;
				check.Lines.Add(copy);
			}
			var returned = check.Lines[0];
			Assert.False(returned.TryUpdateQuantity(5, out var error));
			Assert.Equal(3, returned.Quantity);
			Assert.NotNull(error);
			Assert.True(returned.TryUpdateQuantity(1, out _));
			Assert.Equal(100m, check.Sum);
			Close(check);

			Assert.Equal(3, Db("select Quantity from Stocks"));
			Assert.Equal(3, Db("select Quantity from CheckLines where DocId = @Id", sale));
			Assert.Equal(1, Db("select Quantity from CheckLines where DocId = @Id", check));
			Assert.Equal(sale.Id.ToString(), env.Query(s => s.Get<Check>(check.Id).OwnerCheck.Id.ToString()).Result);
		}

		[Fact]
		public void Card_discount_kinds_price_the_lines()
		{
			Start();
			var a = NewStock("Аспирин", 200m, 5);
			var b = NewStock("Бинт", 100m, 5, vitallyImportant: true);
			decimal[] Prices(DiscountType type, DiscountCard card = null)
			{
				var check = NewCheck((a, 1), (b, 1));
				type.IsActive = true;
				var applied = check.ApplyDiscountCard(card ?? new DiscountCard(type, address, "1234", "Иванов"));
				Assert.Equal(check.Lines.Sum(x => x.Sum), check.Sum);
				Assert.Equal(300 - check.Sum, check.DiscountSum);
				return applied ? check.Lines.Select(x => x.Price.Value).ToArray() : null;
			}
			DiscountType Type(DiscountAlgorithmEnum kind, decimal value, decimal vital = 0)
				=> new DiscountType(address, Rounding.None) { DiscountAlgorithmId = kind, DiscountValue = value, DiscountValueVitallyImportant = vital };

			Assert.Equal(new[] { 180m, 95m }, Prices(Type(DiscountAlgorithmEnum.Fix, 10, 5)));
			Assert.Equal(new[] { 180m, 100m }, Prices(Type(DiscountAlgorithmEnum.ReleaseOfConcessional, 10)));
			var ignoreVital = Type(DiscountAlgorithmEnum.Fix, 10, 5);
			ignoreVital.IgnoreVitallyImportant = true;
			Assert.Equal(new[] { 180m, 100m }, Prices(ignoreVital));
			// Cumulative: the tier of the card's amount, the vitally important drugs at the same rate.
			var cumulative = Type(DiscountAlgorithmEnum.Cumulative, 0);
			cumulative.Ranges.Add(new DiscountRange(cumulative, 3, 0, 5000));
			cumulative.Ranges.Add(new DiscountRange(cumulative, 5, 5000));
			cumulative.Name = "Накопительная";
			cumulative.IsActive = true;
			env.Session(s => { s.Save(cumulative); s.Save(new DiscountCard(cumulative, address, "1234", "Иванов")); }).Wait();
			var card = env.Query(s => DiscountCard.Find(s, "1234")).Result;
			card.UpdateDiscountValue(4999, 0);
			Assert.Equal(new[] { 194m, 97m }, Prices(cumulative, card));
			card.UpdateDiscountValue(1, 0);
			Assert.Equal(new[] { 190m, 95m }, Prices(cumulative, card));
			var sale = NewCheck((a, 1));
			sale.ApplyDiscountCard(card);
			Close(sale);
			Assert.Equal(5200m, Db("select Amount from DiscountCards"));
			// Below the threshold, an excluded product, the type's rounding and the minimum markup.
			var threshold = Type(DiscountAlgorithmEnum.Fix, 10);
			threshold.LowerThreshold = 301;
			Assert.Equal(new[] { 200m, 100m }, Prices(threshold));
			var excluded = Type(DiscountAlgorithmEnum.Fix, 10, 10);
			excluded.Lines.Add(new ProductWithoutDiscount(excluded, new Product { GuidId = b.ProductGuidId }));
			Assert.Equal(new[] { 180m, 100m }, Prices(excluded));
			var rounded = new DiscountType(address, Rounding.To1_00) { DiscountAlgorithmId = DiscountAlgorithmEnum.Fix, DiscountValue = 3.3m, MinMarkupPercent = 95 };
			Assert.Equal(new[] { 195m, 100m }, Prices(rounded));
			// Schedule: only inside a window of the weekday.
			var schedule = Type(DiscountAlgorithmEnum.Schedule, 10);
			schedule.Schedules.Add(new DiscountSchedule(schedule, DayOfWeek.Monday, "09:00", "18:00"));
			try {
				SystemTime2.Now = () => new DateTime(2024, 6, 3, 17, 59, 0);
				Assert.Equal(new[] { 180m, 100m }, Prices(schedule));
				SystemTime2.Now = () => new DateTime(2024, 6, 3, 18, 0, 0);
				Assert.Equal(new[] { 200m, 100m }, Prices(schedule));
			}
			finally {
				SystemTime2.Now = () => DateTime.Now;
			}
			// A bonus kind is no card discount; another address's card is refused.
			Assert.Null(Prices(Type(DiscountAlgorithmEnum.Bonus, 10)));
			var other = Type(DiscountAlgorithmEnum.Fix, 10);
			other.Address = new Address(2, "Другая");
			Assert.Throws<EndUserException>(() => Prices(other));
		}

		[Fact]
		public void Bonus_card_spends_points_on_the_check_and_accrues_on_close()
		{
			Start();
			var type = new DiscountType(address, Rounding.None) {
				Name = "Бонусы", IsActive = true, DiscountAlgorithmId = DiscountAlgorithmEnum.Bonus,
				BonusAccuralValue = 100, BonusPaymentValue = 0.5m, BonusPercentPayment = 20, BonusValidDays = 30,
			};
			var card = new BonusCard(type, address, "2000000000015", "Иванов") { Amount = 300 };
			env.Session(s => { s.Save(type); s.Save(card); }).Wait();
			var check = NewCheck((NewStock("Аспирин", 200m, 5), 2), (NewStock("Бинт", 100m, 5), 1));
			check.BonusCard = env.Query(s => BonusCard.Find(s, "2000000000015")).Result;

			// 100 points are worth 50: the dearer line takes them, up to 20 % of its price.
			check.BonusCard.AmountTemp = 100;
			check.BonusCard.Apply(check);
			Assert.Equal(new[] { 175m, 100m }, check.Lines.Select(x => x.Price.Value));
			Assert.Equal(450m, check.Sum);
			Assert.Equal(100m, check.BonusAmountInPoints);
			Close(check);

			// 300 - 100 spent + 450 / 100 earned.
			Assert.Equal(204m, Db("select amount from bonus_cards"));
			Assert.Equal(new[] { "1:100", "0:4" }, TestDatabase.Open().Query<string>("select concat(operation, ':', round(amount)) from bonus_card_details order by operation desc"));
			check.CheckType = CheckType.CheckReturn;
			Assert.Throws<EndUserException>(() => check.BonusCard.Apply(check));
		}

		[Fact]
		public void Gift_card_is_sold_at_its_nominal_once_and_is_not_returned()
		{
			Start();
			var group = new GiftCardsGroup("Сертификат 1000") { Nominal = 1000, UseBarcode = true };
			var card = new GiftCard { GiftCardsGroup = group, Barcode = "2900000000017" };
			env.Session(s => { s.Save(group); s.Save(card); }).Wait();
			var check = NewCheck();
			var line = new CheckLine(card) { Doc = check };
			check.Lines.Add(line);

			Assert.False(line.TryUpdateQuantity(2, out _));
			Assert.Equal(1, line.Quantity);
			Assert.Equal(1000m, check.Sum);
			Assert.Equal(1000m * 20 / 120, line.NdsAmount.Value);
			Close(check);
			Assert.Equal(1000m, Db("select Sum from Checks"));

			var refund = NewCheck();
			refund.CheckType = CheckType.CheckReturn;
			var back = line.Clone();
			back.Doc = refund;
			refund.Lines.Add(back);
			Assert.False(back.TryUpdateQuantity(1, out var error));
			Assert.Equal(0, back.Quantity);
			Assert.Contains("возврату не подлежат", error);
		}
	}
}
