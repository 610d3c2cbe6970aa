extern alias server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Dapper;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;
using DrateMex.Net.Client.ViewModels.Inventory.Kkt;
using DrateMex.Net.Client.Views.Login;
using Common.Tools;
using Newtonsoft.Json.Linq;
using Xunit;
using Server = server::DrateMex.Server.Server;
using WindowManager = DrateMex.Net.Client.Config.Caliburn.WindowManager;

namespace DrateMex.Net.Tests
{
	// The cash desk through its screens on the devices Devices picks with Config.EmulateDevices: the shell starts
	// and signs the cashier in, opens the till (Frontend); goods come by the search by price (Ctrl+F), since a scan
	// (Frontend.handleBarcode) calls Manager.Question with WPF's MessageBoxButton, which Mono cannot load; the
	// check is paid in the Checkout dialog and closed by Frontend.Close. Dialogs are answered through
	// Env.ResultRunner as the user would (a dialog left cancelled cancels, as DialogResult does); message boxes need
	// WPF, so the paths taken show none (no window manager, but for the wait dialogs of a return).
	[Collection("Database")]
	public class CashDeskTests : IDisposable
	{
		private Env env;
		private ShellViewModel shell;
		private Frontend till;
		private readonly Address address = new Address(1, "Аптека на Ленина");
		private readonly Login login = new Login { Name = "Кассир" };
		// The user's answer to the next dialog (the sign-in and the payment are answered below).
		private Func<object, Task> answer;
		private Action<Checkout> pay = _ => { };

		private async Task Start(Action<Settings> settings = null)
		{
			var config = TestDatabase.FreshConfig();
			config.EmulateDevices = true;
			Program.ConfigureLogging(config);
			env = AppBootstrapper.InitDatabase(config);
			env.Settings.Value.CheckPrintingType = CheckPrintingType.AtolKKMv10;
			env.Settings.Value.TerminalType = BankTerminalType.Gazprombank;
			settings?.Invoke(env.Settings.Value);
			// A copy whose data came just now: the start asks no update.
			env.LocalSettings.Value.LastUpdate = DateTime.Now;
			await env.Session(s => { s.Save(address); s.Save(new Client.Models.App { Id = 7 }); s.Save(login); s.Update(env.LocalSettings.Value); });
			IoC.GetInstance = (type, key) => null;
			env.ResultRunner = Answer;
			shell = new ShellViewModel(env);
			((IActivate)shell).Activate();
			await Until(() => shell.ActiveItem is Main);
			shell.ShowFrontend();
			till = (Frontend)shell.ActiveItem;
			await Until(() => till.Check.Value.Address != null);
			// A line is confirmed by scanning each unit (Frontend.handleBarcode, WPF): the cashier's checkbox.
			till.CloseWithoutConfirm.Value = true;
		}

		public void Dispose()
		{
			if (shell != null)
				((IDeactivate)shell).Deactivate(true);
		}

		private async Task Answer(IResult result)
		{
			if (result is TaskResult task)
				await task.Task;
			else if (((DialogResult)result).Model is AuthEmployee auth)
				auth.CurrentLogin.Value = login;
			else if (((DialogResult)result).Model is Checkout checkout) {
				pay(checkout);
				checkout.OK();
			}
			else {
				var screen = (IScreen)((DialogResult)result).Model;
				screen.Activate();
				await answer(screen);
				if ((screen as ICancelable)?.WasCancelled == true)
					throw new OperationCanceledException();
			}
		}

		private static async Task Until(Func<bool> done)
		{
			for (var i = 0; i < 100 && !done(); i++)
				await Task.Delay(50);
			Assert.True(done());
		}

		private async Task<Stock> NewStock(string product, decimal retailCost, decimal quantity, bool vitallyImportant = false, Guid? catalog = null)
		{
			var stock = new Stock {
				Product = product, ProductGuidId = Guid.NewGuid(), CatalogGuidId = catalog ?? Guid.NewGuid(), Address = address,
				Status = StockStatus.Available, Quantity = quantity, RetailCost = retailCost, SupplierCost = retailCost / 2,
				VitallyImportant = vitallyImportant,
			};
			await env.Session(s => s.Save(stock));
			return stock;
		}

		// Ctrl+F: the lots of the address are listed, the cashier types the quantity of one and takes it.
		private Task Add(Stock stock, uint quantity)
		{
			answer = async model => {
				var search = (FindByRetailCostDialog)model;
				await Until(() => search.CurrentItem.Value != null);
				search.CurrentItem.Value = search.Items.Value.Single(x => x.Id == stock.Id);
				search.CurrentItem.Value.Ordered = quantity;
				search.EnterItem();
			};
			return till.FindByRetailCost();
		}

		// F7: the payment dialog, then the register; returns the progress the till showed, from the payment on.
		private async Task<string[]> Close()
		{
			var steps = new List<string>();
			using (till.Status.Subscribe(steps.Add))
				foreach (var result in till.Close())
					await env.ResultRunner(result);
			return steps.SkipWhile(x => x != "Печать чека").TakeWhile(x => !x.StartsWith("Позиций")).ToArray();
		}

		// F4: the return of a sale of the day, chosen in the list.
		private async Task Return(Check sale)
		{
			answer = async model => {
				var select = (SelectReturnCheck)model;
				await Until(() => select.Items.Value.Count > 0);
				select.CurrentItem.Value = select.Items.Value.Single(x => x.Id == sale.Id);
				select.EnterItem();
			};
			// Its wait dialog (TaskResult) as the program shows it, through the window manager of IoC.
			IoC.GetInstance = (type, key) => type == typeof(IWindowManager) ? new Waits() : null;
			foreach (var result in till.ReturnCheck())
				await (result is TaskResult ? result.ExecuteAsync() : env.ResultRunner(result));
			IoC.GetInstance = (type, key) => null;
		}

		// A wait dialog stays until its task ends (WindowManager.ShowFixedDialog, without its WPF window).
		private class Waits : WindowManager
		{
			public override void ShowFixedDialog(object model) => SpinWait.SpinUntil(() => ((WaitViewModel)model).IsCompleted, 10000);
		}

		// The quantity typed into the grid (the Editable behaviour sets the row's Value, then Updated). (Its inline
		// warning is not checked: without a dispatcher the InlineEditWarning's Throttle on the current-thread
		// scheduler clears it before it can be read.)
		private CheckLine Enter(CheckLine line, uint quantity)
		{
			till.CurrentLine.Value = line;
			line.Value = quantity;
			till.Updated();
			return line;
		}

		private static decimal Db(string sql, object args = null)
		{
			using (var connection = TestDatabase.Open())
				return connection.ExecuteScalar<decimal>(sql, args);
		}

		[Fact]
		public async Task Sale_of_two_products_in_cash_is_printed_numbered_saved_and_moves_stock()
		{
			await Start();
			var a = await NewStock("Аспирин", 120.509m, 5);
			var b = await NewStock("Бинт", 99.99m, 3);
			await Add(a, 1);
			await Add(b, 1);
			var check = till.Check.Value;
			Enter(check.Lines[0], 2);
			Assert.Equal(340.99m, check.Sum);
			pay = x => x.CashAmount.Value = 500;
			var number = Emulator.Instance.Number;

			var steps = await Close();

			Assert.Equal(new[] { "Печать чека", "Начинаем печатать чек", "Печатаем позицию 'Аспирин'", "Печатаем позицию 'Бинт'" }, steps);
			Assert.Equal(KKMStatus.Printed, check.KKMStatus);
			Assert.Equal((number + 1).ToString(), check.KKMCheckNumber);
			Assert.Equal(340.99m, check.Sum);
			Assert.Equal(340.99m, check.PaymentByCash);
			Assert.Equal(500m, check.Payment);
			Assert.Equal($"{env.App.Value.Id}-00000001", check.NumberDoc);
			Assert.NotSame(check, till.Check.Value);
			Assert.Equal(340.99m, Db("select Sum from Checks where Id = @Id and Status = 0 and LoginId = @loginId", new { check.Id, loginId = login.Id }));
			Assert.Equal(2, Db("select count(*) from CheckLines where DocId = @Id", check));
			Assert.Equal(3, Db("select Quantity from Stocks where Id = @Id", a));
			Assert.Equal(2, Db("select Quantity from Stocks where Id = @Id", b));
			Assert.Equal(3, Db("select sum(Quantity) from StockActions"));
		}

		[Fact]
		public async Task Mixed_payment_goes_through_the_terminal_before_the_register_and_a_decline_prints_nothing()
		{
			await Start(x => x.CheckRounding = Rounding.To1_00);
			await Add(await NewStock("Аспирин", 120.50m, 5), 1);
			var check = till.Check.Value;
			Assert.Equal(0.50m, check.SumRounding);
			pay = x => { x.CardAmount.Value = 100; x.CashAmount.Value = 20; };

			env.LocalSettings.Value.DebugTerminalFault = true;
			var e = await Assert.ThrowsAsync<TerminalException>(Close);
			Assert.Equal(521, e.ErrorCode);
			Assert.Equal(20m, check.PaymentByCash);
			Assert.Equal(KKMStatus.None, check.KKMStatus);
			Assert.Equal(CheckStatus.Open, check.Status);
			Assert.Same(check, till.Check.Value);

			env.LocalSettings.Value.DebugTerminalFault = false;
			await Close();
			Assert.Equal(KKMStatus.Printed, check.KKMStatus);
			Assert.Equal(100m, Db("select PaymentByCard from Checks where Id = @Id", check));
		}

		[Fact]
		public async Task Register_fault_leaves_the_check_open_and_unsaved_and_the_next_try_prints_it_once()
		{
			await Start();
			await Add(await NewStock("Аспирин", 100m, 5), 1);
			var check = till.Check.Value;
			var number = Emulator.Instance.Number;

			env.LocalSettings.Value.DebugKKMFault = true;
			await Assert.ThrowsAsync<KKMException>(Close);
			Assert.Equal(CheckStatus.Open, check.Status);
			Assert.Same(check, till.Check.Value);
			Assert.Equal(number, Emulator.Instance.Number);
			Assert.Equal(0, Db("select count(*) from Checks"));
			Assert.Equal(5, Db("select Quantity from Stocks"));

			env.LocalSettings.Value.DebugKKMFault = false;
			await Close();
			Assert.Equal((number + 1).ToString(), check.KKMCheckNumber);
			Assert.Equal(1, Db("select count(*) from Checks"));
			Assert.Equal(4, Db("select Quantity from Stocks"));
		}

		[Fact]
		public async Task Register_service_prints_reports_and_records_cash_in_and_out_that_the_cash_operations_list()
		{
			await Start();
			shell.ShowKktService();
			var service = (KktService)shell.ActiveItem;
			await Until(() => service.Address != null);
			Assert.Same(Emulator.Instance, service.Kkm);

			await service.XReport();
			Assert.Equal("X-отчет напечатан", service.Status.Value);
			// KktService.ZReport asks SlimScreen.Confirm first (Manager.Question, WPF's MessageBoxButton): the register's call.
			service.Kkm.ZReport(env.App.Value, env.Login.Value);
			service.Amount.Value = 500;
			await service.DepositCash();
			service.Amount.Value = 200;
			await service.WithdrawalCash();
			Assert.Equal("Изъято 200.00", service.Status.Value);

			shell.ShowCashOperations();
			var operations = (CashOperations)shell.ActiveItem;
			await Until(() => operations.Items.Value?.Count == 2);
			Assert.Equal(new[] { "Withdrawal:200.00", "Deposite:-500.00" },
				operations.Items.Value.OrderBy(x => x.Type).Select(x => $"{x.Type}:{x.Amount:0.00}"));
			Assert.All(operations.Items.Value, x => Assert.Equal(login.Id, x.LoginId));
			// The total comes from another subscriber of Items: waited for itself.
			await Until(() => operations.Stat.Value?.Single().Amount.Value != 0);
			Assert.Equal(-300m, operations.Stat.Value.Single().Amount.Value);
			env.Settings.Value.CheckPrintingType = CheckPrintingType.None;
			Assert.IsType<Nope>(service.Kkm);
		}

		[Fact]
		public async Task Return_of_part_of_a_check_puts_the_part_back_and_keeps_the_sale()
		{
			await Start();
			await Add(await NewStock("Аспирин", 100m, 5), 3);
			var sale = till.Check.Value;
			await Close();

			await Return(sale);
			var check = till.Check.Value;
			Assert.Equal(CheckType.CheckReturn, check.CheckType);
			var returned = Enter(check.Lines.Single(), 5);
			Assert.Equal(3, returned.Quantity);
			Enter(returned, 1);
			Assert.Equal(100m, check.Sum);
			await Close();

			Assert.Equal(3, Db("select Quantity from Stocks"));
			Assert.Equal(3, Db("select Quantity from CheckLines where DocId = @Id", sale));
			Assert.Equal(1, Db("select Quantity from CheckLines where DocId = @Id", check));
			Assert.Equal(sale.Id.ToString(), env.Query(s => s.Get<Check>(check.Id).OwnerCheck.Id.ToString()).Result);
		}

		[Fact]
		public async Task Card_discount_kinds_price_the_lines()
		{
			await Start();
			var a = await NewStock("Аспирин", 200m, 5);
			var b = await NewStock("Бинт", 100m, 5, vitallyImportant: true);
			await Add(a, 1);
			await Add(b, 1);
			var check = till.Check.Value;
			// The card as Frontend applies it (a scan or EnterDiscountCard), after Ctrl+F2 cleared the last one.
			async Task<decimal[]> Prices(DiscountType type, DiscountCard card = null)
			{
				await till.ClearDiscount();
				type.IsActive = true;
				var applied = check.ApplyDiscountCard(card ?? new DiscountCard(type, address, "1234", "Иванов"));
				Assert.Equal(check.Lines.Sum(x => x.Sum), check.Sum);
				Assert.Equal(300 - check.Sum, check.DiscountSum);
				return applied ? check.Lines.Select(x => x.Price ?? x.RetailCost.Value).ToArray() : null;
			}
			DiscountType Kind(DiscountAlgorithmEnum kind, decimal value, decimal vital = 0)
				=> new DiscountType(address, Rounding.None) { DiscountAlgorithmId = kind, DiscountValue = value, DiscountValueVitallyImportant = vital };

			Assert.Equal(new[] { 180m, 95m }, await Prices(Kind(DiscountAlgorithmEnum.Fix, 10, 5)));
			Assert.Equal(new[] { 180m, 100m }, await Prices(Kind(DiscountAlgorithmEnum.ReleaseOfConcessional, 10)));
			var ignoreVital = Kind(DiscountAlgorithmEnum.Fix, 10, 5);
			ignoreVital.IgnoreVitallyImportant = true;
			Assert.Equal(new[] { 180m, 100m }, await Prices(ignoreVital));
			// Below the threshold, an excluded product, the type's rounding and the minimum markup.
			var threshold = Kind(DiscountAlgorithmEnum.Fix, 10);
			threshold.LowerThreshold = 301;
			Assert.Equal(new[] { 200m, 100m }, await Prices(threshold));
			var excluded = Kind(DiscountAlgorithmEnum.Fix, 10, 10);
			excluded.Lines.Add(new ProductWithoutDiscount(excluded, new Product { GuidId = b.ProductGuidId }));
			Assert.Equal(new[] { 180m, 100m }, await Prices(excluded));
			var rounded = new DiscountType(address, Rounding.To1_00) { DiscountAlgorithmId = DiscountAlgorithmEnum.Fix, DiscountValue = 3.3m, MinMarkupPercent = 95 };
			Assert.Equal(new[] { 195m, 100m }, await Prices(rounded));
			// Schedule: only inside a window of the weekday.
			var schedule = Kind(DiscountAlgorithmEnum.Schedule, 10);
			schedule.Schedules.Add(new DiscountSchedule(schedule, DayOfWeek.Monday, "09:00", "18:00"));
			try {
				SystemTime2.Now = () => new DateTime(2024, 6, 3, 17, 59, 0);
				Assert.Equal(new[] { 180m, 100m }, await Prices(schedule));
				SystemTime2.Now = () => new DateTime(2024, 6, 3, 18, 0, 0);
				Assert.Equal(new[] { 200m, 100m }, await Prices(schedule));
			}
			finally {
				SystemTime2.Now = () => DateTime.Now;
			}
			// A bonus kind is no card discount; another address's card is refused.
			Assert.Null(await Prices(Kind(DiscountAlgorithmEnum.Bonus, 10)));
			var other = Kind(DiscountAlgorithmEnum.Fix, 10);
			other.Address = new Address(2, "Другая");
			await Assert.ThrowsAsync<EndUserException>(() => Prices(other));
			// Cumulative: the tier of the card's amount, the vitally important drugs at the same rate.
			var cumulative = Kind(DiscountAlgorithmEnum.Cumulative, 0);
			cumulative.Ranges.Add(new DiscountRange(cumulative, 3, 0, 5000));
			cumulative.Ranges.Add(new DiscountRange(cumulative, 5, 5000));
			cumulative.Name = "Накопительная";
			cumulative.IsActive = true;
			await env.Session(s => { s.Save(cumulative); s.Save(new DiscountCard(cumulative, address, "1234", "Иванов")); });
			var card = await env.Query(s => DiscountCard.Find(s, "1234"));
			card.UpdateDiscountValue(4999, 0);
			Assert.Equal(new[] { 194m, 97m }, await Prices(cumulative, card));
			card.UpdateDiscountValue(1, 0);
			await env.Session(s => s.Update(card));
			// The card typed in (EnterDiscountCard), then the sale adds its retail sum to the card's amount: 5000 + 300.
			await till.ClearDiscount();
			answer = model => {
				var input = (DiscountCardNumber)model;
				input.Number = "1234";
				return input.OK();
			};
			await till.EnterDiscountCard();
			Assert.Equal(new[] { 190m, 95m }, check.Lines.Select(x => x.Price.Value));
			await Close();
			Assert.Equal(5300m, Db("select Amount from DiscountCards"));
		}

		[Fact]
		public async Task Bonus_card_spends_points_on_the_check_and_accrues_on_close()
		{
			await Start();
			var type = new DiscountType(address, Rounding.None) {
				Name = "Бонусы", IsActive = true, DiscountAlgorithmId = DiscountAlgorithmEnum.Bonus,
				BonusAccuralValue = 100, BonusPaymentValue = 0.5m, BonusPercentPayment = 20, BonusValidDays = 30,
			};
			await env.Session(s => { s.Save(type); s.Save(new BonusCard(type, address, "2000000000015", "Иванов") { Amount = 100 }); });
			await Add(await NewStock("Аспирин", 200m, 5), 2);
			await Add(await NewStock("Бинт", 100m, 5), 1);
			answer = model => {
				var input = (BonusCardNumber)model;
				input.Number = "2000000000015";
				return input.OK();
			};
			await till.EnterBonusCard();
			var check = till.Check.Value;

			// The card's 100 points are spent as it is entered: worth 50, the dearer line takes them, up to 20 % of its price.
			Assert.Equal(new[] { 175m, 100m }, check.Lines.Select(x => x.Price.Value));
			Assert.Equal(450m, check.Sum);
			Assert.Equal(100m, check.BonusAmountInPoints);
			await Close();

			// 100 - 100 spent + 450 / 100 earned.
			Assert.Equal(4m, Db("select amount from bonus_cards"));
			Assert.Equal(new[] { "1:100", "0:4" }, TestDatabase.Open().Query<string>("select concat(operation, ':', round(amount)) from bonus_card_details order by operation desc"));
			check.CheckType = CheckType.CheckReturn;
			Assert.Throws<EndUserException>(() => check.BonusCard.Apply(check));
		}

		[Fact]
		public async Task Gift_card_is_sold_at_its_nominal_once_and_is_not_returned()
		{
			await Start();
			var group = new GiftCardsGroup("Сертификат 1000") { Nominal = 1000, UseBarcode = true, Status = DocStatus.Closed };
			await env.Session(s => { s.Save(group); s.Save(new GiftCard { GiftCardsGroup = group, Barcode = "2900000000017" }); });
			answer = model => {
				var input = (GiftCardNumber)model;
				input.Number = "2900000000017";
				return input.OK();
			};
			await till.SaleGiftCard();
			var sale = till.Check.Value;
			var line = Enter(sale.Lines.Single(), 2);

			Assert.Equal(1, line.Quantity);
			Assert.Equal(1000m, sale.Sum);
			Assert.Equal(1000m * 20 / 120, line.NdsAmount.Value);
			await Close();
			Assert.Equal(1000m, Db("select Sum from Checks"));
			Assert.Equal(1, Db("select count(*) from GiftCards where CheckSaleId = @Id", sale));
			// Sold: the number is refused (with a message box, WPF).
			var again = new GiftCardNumber { Number = "2900000000017" };
			await Assert.ThrowsAnyAsync<Exception>(again.OK);
			Assert.Null(again.Cards);

			await Return(sale);
			var back = Enter(till.Check.Value.Lines.Single(), 1);
			Assert.Equal(0, back.Quantity);
		}

		// A pack of 10 (5 in stock) in the check, then Ctrl+U: opened into 10 units, 3 sold, as Unpack.OK leaves it
		// once the cashier agrees (WPF).
		private async Task<Stock> SellPartOfAPack()
		{
			var name = new CatalogName { Name = "Аспирин" };
			var catalog = new Catalog("Аспирин таб. №10") { Name = name };
			await env.Session(s => { s.Save(name); s.Save(catalog); });
			var pack = await NewStock("Аспирин таб. №10", 100m, 5, catalog: catalog.GuidId);
			await Add(pack, 1);
			answer = model => {
				var unpack = (Unpack)model;
				unpack.DstStock.Value = unpack.SrcStock.Value.Unpack(10, Rounding.None, true);
				unpack.Quantity.Value = 3;
				unpack.WasCancelled = false;
				return Task.CompletedTask;
			};
			await till.Unpack();
			Assert.Equal(30m, till.Check.Value.Sum);
			return pack;
		}

		[Fact]
		public async Task Part_of_a_pack_is_sold_and_the_unpacking_is_posted_with_the_check()
		{
			await Start();
			var pack = await SellPartOfAPack();
			await Close();

			Assert.Equal(4, Db("select Quantity from Stocks where Id = @Id", pack));
			Assert.Equal(7, Db("select Quantity from Stocks where Unpacked = 1 and Status = 0"));
			Assert.Equal(1, Db("select count(*) from UnpackingDocs where Status = 1"));
			Assert.Equal(3, Db("select Quantity from CheckLines where StockForUnpackingId = @Id", pack));
		}

		[Fact]
		public async Task Check_put_aside_holds_its_goods_and_comes_back_to_be_sold()
		{
			await Start();
			await Add(await NewStock("Аспирин", 100m, 5), 2);
			await till.DelayCheck();
			Assert.Empty(till.Check.Value.Lines);
			Assert.Equal(2, Db("select reserved_quantity from Stocks where Quantity = 3"));
			await TakeBackDelayed();
			Assert.Equal(200m, till.Check.Value.Sum);
			Assert.Equal(0, Db("select count(*) from Checks"));
			Assert.Equal(0, Db("select reserved_quantity from Stocks where Quantity = 5"));
			await Close();
			Assert.Equal(3, Db("select Quantity from Stocks"));
		}

		// F9: the one check put aside, chosen in the list (Восстановить asks first, WPF).
		private async Task TakeBackDelayed()
		{
			answer = async model => {
				var delayed = (DelayedChecks)model;
				await Until(() => delayed.Items.Value?.Count == 1);
				delayed.CurrentItem.Value = delayed.Items.Value[0];
				delayed.WasCancelled = false;
			};
			await till.DelayedChecks();
		}

		[Fact]
		public async Task Check_put_aside_with_part_of_a_pack_is_closed_with_one_lot_of_units()
		{
			await Start();
			await SellPartOfAPack();
			await till.DelayCheck();
			await TakeBackDelayed();
			await Close();
			Assert.Equal(7, Db("select sum(Quantity) from Stocks where Unpacked = 1"));
			Assert.Equal(1, Db("select count(*) from Stocks where Unpacked = 1"));
		}

		[Fact]
		public async Task Price_search_lists_the_lots_of_the_typed_price_and_sets_the_quantity_of_a_lot_in_the_check()
		{
			await Start(x => x.ShowRelatedProducts = true);
			// Two forms of one international name: each is offered as related to the other.
			var mnn = new Mnn { Name = "Ацетилсалициловая кислота" };
			var name = new CatalogName { Name = "Аспирин", Mnn = mnn };
			var tablets = new Catalog("Аспирин таб.") { Name = name };
			var effervescent = new Catalog("Аспирин шип. таб.") { Name = name };
			await env.Session(s => { s.Save(mnn); s.Save(name); s.Save(tablets); s.Save(effervescent); });
			var a = await NewStock("Аспирин таб.", 120.50m, 5, catalog: tablets.GuidId);
			var b = await NewStock("Аспирин шип. таб.", 99.99m, 3, catalog: effervescent.GuidId);
			answer = async model => {
				// The related products offered after the line is added, closed without a choice.
				if (model is RelatedProducts related) {
					await Until(() => related.Items.Value != null);
					return;
				}
				var search = (FindByRetailCostDialog)model;
				await Until(() => search.Items.Value?.Count == 2);
				search.RetailCostStr.Value = "99.99";
				await Until(() => search.Items.Value.Count == 1);
				search.CurrentItem.Value = search.Items.Value[0];
				search.CurrentItem.Value.Ordered = 1;
				search.EnterItem();
			};
			await till.FindByRetailCost();
			var line = till.Check.Value.Lines.Single();
			Assert.Equal((b.Id, 1m, 1u), (line.Stock.Id, line.Quantity, line.ConfirmedQuantity));

			await Add(b, 2);
			Assert.Same(line, till.Check.Value.Lines.Single());
			Assert.Equal(2m, line.Quantity);

			// The other form is found, and the offered lot, already in the check, is taken: its line takes one unit more.
			answer = async model => {
				if (model is RelatedProducts offer) {
					await Until(() => offer.CurrentItem.Value?.Id == b.Id);
					offer.EnterItem();
					return;
				}
				var search = (FindByRetailCostDialog)model;
				// The dialog picks its first row itself once the list is in: the cashier's choice comes after.
				await Until(() => search.Items.Value?.Count == 2 && search.CurrentItem.Value != null);
				search.CurrentItem.Value = search.Items.Value.Single(x => x.Id == a.Id);
				search.CurrentItem.Value.Ordered = 1;
				search.EnterItem();
			};
			await till.FindByRetailCost();
			Assert.Equal(new[] { b.Id, a.Id }, till.Check.Value.Lines.Select(x => x.Stock.Id));
			Assert.Equal(3m, line.Quantity);
		}

		[Fact]
		public async Task Totals_follow_a_removed_line_and_a_cancelled_concessional_release()
		{
			await Start();
			await env.Session(s => s.Save(new DiscountType(address, Rounding.None) {
				Name = "Льгота", IsActive = true, DiscountAlgorithmId = DiscountAlgorithmEnum.ReleaseOfConcessional, DiscountValue = 10 }));
			await Add(await NewStock("Аспирин", 200m, 5), 1);
			await Add(await NewStock("Бинт", 100m, 5), 1);
			var check = till.Check.Value;
			var changed = new List<string>();
			check.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
			// F5: the discount type taken, the prescription dialog closed without OK.
			answer = async model => {
				if (model is DiscountOfReleaseOfConcessional select) {
					await Until(() => select.SelectedItem.Value != null);
					select.OK();
				}
			};
			await Assert.ThrowsAnyAsync<OperationCanceledException>(till.ReleaseOfConcessional);
			Assert.Equal((300m, 0m, null), (check.Sum, check.DiscountSum, check.DiscountType));
			Assert.Contains(nameof(Check.DiscountSum), changed);

			check.Lines.RemoveAt(0);
			Assert.Equal(100m, check.Sum);
			Assert.Equal("Позиций: 1, к оплате: 100.00", till.Status.Value);
		}

		[Fact]
		public async Task Search_in_the_other_pharmacies_lists_the_lots_the_copies_sent_to_the_company_server()
		{
			await Start();
			using (var server = new Server(18479).Start()) {
				env.Config.BaseUrl = server.Url;
				server.AddUser("anna", "secret");
				login.Identity = "anna";
				login.UpdatePassword("secret");
				// The lots as a copy's sync sends them ("stocks").
				foreach (var stock in new[] { await NewStock("Аспирин Кардио", 120.50m, 5), await NewStock("Бинт", 99.99m, 3) })
					server.Stocks[stock.Id] = JObject.FromObject(stock);
				till.SearchText.Value = "аспирин";
				GlobalSearch search = null;
				answer = async model => {
					search = (GlobalSearch)model;
					await Until(() => search.Items.Value != null);
				};
				await till.GlobalSearch();
				Assert.Equal(new[] { ("Аптека на Ленина", "Аспирин Кардио", 5m, 120.50m) },
					search.Items.Value.Select(x => (x.Address, x.Product, x.Quantity, x.RetailCost)));
			}
		}
	}
}
