/*
 * End-to-end xUnit tests that drive the reference-book screens against a fresh database: each test
 * builds an Env with Start, opens a screen directly or through the shell, performs Add/Create,
 * Edit and Delete, then checks the list the user would see and the stored rows. Dialogs never
 * reach a window: Env.ResultRunner is replaced so each dialog model is loaded, filled and
 * confirmed in-process, and the Answered* subclasses answer the screen's Confirm question with
 * true. Lists load in the background, so results are read through Shown, which polls until the
 * expected value appears. Because the class is in the "Database" xUnit collection, it does not run
 * in parallel with other tests in that collection.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using Caliburn.Micro;
using Xunit;

namespace DrateMex.Net.Tests
{
	// The dictionaries through their screens: list screens opened as the shell opens them, their dialogs
	// answered through Env.ResultRunner, their questions answered "Yes" (the message box needs WPF).
	[Collection("Database")]
	public class DictionaryTests
	{
		/// <summary>
		/// Confirm returns true so a Delete goes ahead without a message box, and the question is
		/// stored so the test can assert the exact prompt text.
		/// </summary>
		private class AnsweredDoctors : Doctors
		{
			/// <summary>
			/// Null until the screen first calls Confirm; after that it holds the latest question.
			/// </summary>
			public string Asked;
			public override bool Confirm(string question) { Asked = question; return true; }
		}

		/// <summary>
		/// These subclasses only answer yes, for tests that do not check the wording of the
		/// question.
		/// </summary>
		private class AnsweredCompanies : Companies
		{
			public override bool Confirm(string question) => true;
		}

		private class AnsweredDiscountCards : DiscountCards
		{
			public string Asked;
			public override bool Confirm(string question) { Asked = question; return true; }
		}

		private class AnsweredInsuranceCompanies : InsuranceCompanies
		{
			public override bool Confirm(string question) => true;
		}

		private class AnsweredBonusCards : BonusCards
		{
			public override bool Confirm(string question) => true;
		}

		private class AnsweredGiftCards : GiftCards
		{
			public override bool Confirm(string question) => true;
		}

		private class AnsweredCatalogLists : CatalogLists
		{
			public override bool Confirm(string question) => true;
		}

		private class AnsweredPriorities : Priorities
		{
			public override bool Confirm(string question) => true;
		}

		private class AnsweredProductInquiries : ProductInquiryes
		{
			public override bool Confirm(string question) => true;
		}

		/// <summary>
		/// Records the question like AnsweredDoctors; the discount type tests assert that it names
		/// the type being deleted.
		/// </summary>
		private class AnsweredDiscountTypes : DiscountTypes
		{
			public string Asked;
			public override bool Confirm(string question) { Asked = question; return true; }
		}

		// The program's database start, signed in as a user who may write reference books.
		private static Env Start(params object[] rows)
		{
			// Each call starts from a new config, so a test sees only the rows it passes in.
			var env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
			// The login carries a single permission, ReferenceBookWrite, which lets these screens
			// write reference books.
			env.Login.Value = new Login { Permissions = { new Permission("ReferenceBookWrite") } };
			// Rows are saved in one session, in the order given, and Wait blocks until they are
			// stored, so a screen opened afterwards finds them; callers pass referenced rows
			// first, such as product.Catalog before product.
			env.Session(s => { foreach (var row in rows) s.Save(row); }).Wait();
			return env;
		}

		private static T Open<T>(T screen) where T : SlimScreen
		{
			((IActivate)screen).Activate();
			return screen;
		}

		// The program's shell, for screens that open others in it (Shell.Navigate).
		private static ShellViewModel Shell(Env env)
		{
			// Logging is configured from the env's config before the ShellViewModel is
			// constructed.
			Program.ConfigureLogging(env.Config);
			return new ShellViewModel(env);
		}

		// The screen on top of the shell, activated as the shell's window would activate it, once it has loaded.
		private static Task<T> Top<T>(ShellViewModel shell) where T : SlimScreen
		{
			// Casting ActiveItem fails with InvalidCastException if the shell's top screen is not
			// T, so navigation to the wrong screen fails the test at once.
			return Loaded((T)shell.ActiveItem);
		}

		private static async Task<T> Loaded<T>(T screen) where T : SlimScreen
		{
			// The subscription to DbReloadToken is made before activation, so a token raised while
			// Open runs is still caught; if no token arrives within 10 seconds the task faults
			// with a TimeoutException.
			var loaded = screen.DbReloadToken.FirstAsync().Timeout(TimeSpan.FromSeconds(10)).ToTask();
			Open(screen);
			await loaded;
			return screen;
		}

		// Screens load and reload in the background: waits for the value the user would see.
		private static async Task<T> Shown<T>(Func<T> value, Func<T, bool> seen)
		{
			// At most 200 polls 25 ms apart, roughly 5 seconds; the value is returned whether or
			// not seen became true, so a timeout surfaces in the caller's own assertion. seen may
			// receive null before the first load, which is why callers write x?.Count.
			for (var i = 0; i < 200 && !seen(value()); i++)
				await Task.Delay(25);
			return value();
		}

		// A dialog as its window shows it: loaded, filled by the user, then its OK.
		private static async Task Answer<T>(T dialog, Action<T> fill, Func<T, Task> ok) where T : SlimScreen, ICancelable
		{
			// The same order as a dialog window: load, let the user fill it, then confirm. Ending
			// with a check that WasCancelled is false makes a rejected dialog fail the test.
			await dialog.Load();
			fill(dialog);
			await ok(dialog);
			Assert.False(dialog.WasCancelled);
		}

		// Every dialog the screen shows through Env.ResultRunner is of type T, answered by fill and ok.
		private static void Dialogs<T>(Env env, Action<T> fill, Func<T, Task> ok) where T : SlimScreen, ICancelable
		{
			// Each result the screen runs is cast to DialogResult and its Model to T. A dialog of
			// another type throws InvalidCastException inside the screen's action.
			env.ResultRunner = x => Answer((T)((DialogResult)x).Model, fill, ok);
		}

		[Fact]
		public async Task Doctor_is_added_renamed_and_deleted_through_the_doctors_screen()
		{
			Start();
			// Doctor's indexer with a property name returns that property's validation message; a
			// name of a single space counts as empty.
			Assert.Equal("Поле 'Врач' должно быть заполнено", new Doctor(" ")[nameof(Doctor.Name)]);
			var screen = Open(new AnsweredDoctors());

			// Doctors.Add and EnterItem show EditDoctor through Caliburn's own ExecuteAsync (a WPF window),
			// so the dialog is built as they build it and answered here.
			await Answer(new EditDoctor(), x => x.Item.Value.Name = "Иванов И.И.", x => x.OK());
			await Answer(new EditDoctor(), x => x.Item.Value.Name = "Сидоров С.С.", x => x.OK());
			// Both dialogs saved new doctors directly, and the screen's list picks them up on
			// reload; Items stays null until the first load.
			var items = await Shown(() => screen.Items.Value, x => x?.Count == 2);
			Assert.Equal(new[] {"Иванов И.И.", "Сидоров С.С."}, items.Select(x => x.Name));
			// The selected doctor is the one EditDoctor receives, as EnterItem would pass it.
			screen.CurrentItem.Value = items[0];
			await Answer(new EditDoctor(screen.CurrentItem.Value), x => x.Item.Value.Name = "Петров П.П.", x => x.OK());
			items = await Shown(() => screen.Items.Value, x => x[0].Name == "Петров П.П.");
			Assert.Equal(new[] {"Петров П.П.", "Сидоров С.С."}, items.Select(x => x.Name));

			screen.CurrentItem.Value = items[0];
			// Delete asks through Confirm before removing the row; the recorded question is
			// checked below.
			await screen.Delete();

			Assert.Equal("Удалить выбранную строку?", screen.Asked);
			items = await Shown(() => screen.Items.Value, x => x.Count == 1);
			Assert.Equal("Сидоров С.С.", items.Single().Name);
		}

		[Fact]
		public async Task Discount_card_is_created_edited_found_by_phone_and_hidden_through_its_screen()
		{
			var address = new Address { Name = "Аптека 1" };
			// A cumulative type with two ranges: 3 % from 0 to 5000, and 5 % from 5000 with no
			// upper bound.
			var type = new DiscountType(address, Rounding.None) { Name = "Накопительная", IsActive = true, DiscountAlgorithmId = DiscountAlgorithmEnum.Cumulative };
			type.Ranges.Add(new DiscountRange(type, 3, 0, 5000));
			type.Ranges.Add(new DiscountRange(type, 5, 5000));
			var env = Start(address);
			// The type is saved in its own session after Start has stored the address it points
			// to.
			env.Session(s => type.Save(s)).Wait();
			// A barcode containing a letter, "12a45678", is rejected by the card's validation.
			Assert.Equal("Поле 'Номер карты' может содержать только цифры", new DiscountCard(address) { Barcode = "12a45678" }[nameof(DiscountCard.Barcode)]);
			var screen = Open(new AnsweredDiscountCards());
			// The dialog's fill picks Single() from its DiscountTypes list, so the screen's types
			// must have loaded before Create.
			await Shown(() => screen.DiscountTypes.Value, x => x.Count == 1);
			Action<EditDiscountCard> fill = null;
			// The runner reads fill each time it runs, so reassigning the variable later changes
			// how the next dialog is answered.
			env.ResultRunner = x => Answer((EditDiscountCard)((DialogResult)x).Model, fill, d => d.Save());

			fill = x => {
				x.Doc.Value.DiscountType = x.DiscountTypes.Value.Single();
				(x.Doc.Value.Barcode, x.Doc.Value.Person, x.Doc.Value.Phone) = ("12345678", "Сидоров", "9031234567");
			};
			await screen.Create();
			// Save in the dialog stores the card, and the screen's list then holds exactly that
			// one card.
			var card = (await Shown(() => screen.Items.Value, x => x?.Count == 1)).Single();
			// A new card of the cumulative type has bought nothing: the first range, 3 %.
			Assert.Equal(("12345678", "Сидоров", "Аптека 1", 3m), (card.Barcode, card.Person, card.AddressName, card.PersonalDiscount));
			screen.CurrentItem.Value = card;
			fill = x => x.Doc.Value.Person = "Сидоров С.С.";
			await screen.Edit();
			// Waits until the reloaded row no longer shows the old person "Сидоров".
			card = (await Shown(() => screen.Items.Value, x => x.Single().Person != "Сидоров")).Single();
			Assert.Equal(("12345678", "Сидоров С.С."), (card.Barcode, card.Person));
			// The cashier types the phone with its country code: its last ten digits are searched.
			var number = new DiscountCardNumber { Number = "79031234567" };
			// OK runs the search: "79031234567" has 11 digits, its last ten are "9031234567",
			// which matches the phone saved on the card.
			await number.OK();
			Assert.Equal(card.Id, number.Cards.Single().Id);

			screen.CurrentItem.Value = card;
			await screen.Delete();

			Assert.Equal("Удалить выбранную дисконтную карту?", screen.Asked);
			Assert.Empty(await Shown(() => screen.Items.Value, x => x.Count == 0));
			// After Delete the card can no longer be found by its barcode, yet its row still
			// exists with Hidden set.
			Assert.Null(env.Query(s => DiscountCard.Find(s, "12345678")).Result);
			Assert.True(env.Query(s => s.Get<DiscountCard>(card.Id)).Result.Hidden);
		}

		[Fact]
		public async Task Company_linked_to_a_waybill_is_kept_another_is_hidden()
		{
			var address = new Address { Name = "Аптека 1" };
			var env = Start(address);
			var screen = Open(new AnsweredCompanies());
			// The runner reads name and inn each time it runs, so setting them before each Add
			// gives each company its own values.
			var (name, inn) = ("", "");
			env.ResultRunner = x => Answer((EditCompany)((DialogResult)x).Model, d => {
				(d.Item.Value.Name, d.Item.Value.Inn, d.Item.Value.Address, d.Item.Value.OrgFullName) = (name, inn, "Москва", "ООО " + name);
			}, d => d.OK());
			// Name and INN are each unique among visible companies.
			(name, inn) = ("Ромашка", "7701234567");
			await screen.Add();
			(name, inn) = ("Лютик", "7701234568");
			await screen.Add();
			var items = await Shown(() => screen.Items.Value, x => x?.Count == 2);
			// The list is ordered by name: "Лютик" comes first although it was added second.
			Assert.Equal(new[] {"Лютик", "Ромашка"}, items.Select(x => x.Name));
			// The waybill names "Ромашка" (items[1]) as its supplier through UserSupplierId; that
			// link is what blocks its deletion.
			var waybill = new Waybill { Address = address, DocumentDate = new DateTime(2024, 3, 5), IsCreatedByUser = true, ProviderDocumentId = "4711", UserSupplierId = items[1].Id };
			env.Session(s => s.Save(waybill)).Wait();

			screen.CurrentItem.Value = items[1];
			// Delete refuses with an EndUserException; its message is checked after the second
			// delete.
			var refused = await Assert.ThrowsAsync<EndUserException>(() => screen.Delete());
			// The grid's selection follows the user's click; the screen never clears it itself.
			screen.SelectedItems.Clear();
			// After the selection is cleared, only the current item "Лютик", which has no
			// documents, is deleted.
			screen.CurrentItem.Value = items[0];
			await screen.Delete();

			// The refusal lists each linked document by display name, number and date in short
			// date format.
			Assert.Equal($"Невозможно выполнить удаление контрагента Ромашка, т.к. с ним связаны документы: \"{waybill.DisplayName}\" №{waybill.NumberDoc} от {waybill.Date:d}.", refused.Message);
			Assert.Equal("Ромашка", (await Shown(() => screen.Items.Value, x => x.Count == 1)).Single().Name);
		}

		[Fact]
		public async Task Insurance_company_is_added_edited_and_hidden()
		{
			var env = Start();
			var screen = Open(new AnsweredInsuranceCompanies());
			var (name, inn) = ("", "");
			// Every EditInsuranceCompany shown by Add is filled with the current name and inn,
			// then confirmed.
			Dialogs<EditInsuranceCompany>(env, d => {
				(d.Item.Value.Name, d.Item.Value.FullName, d.Item.Value.Inn) = (name, "АО " + name, inn);
				(d.Item.Value.Address, d.Item.Value.OrgFullName) = ("Москва", "АО " + name);
			}, d => d.OK());
			(name, inn) = ("Согаз", "7736035485");
			await screen.Add();
			(name, inn) = ("Ингосстрах", "7705042179");
			await screen.Add();
			var items = await Shown(() => screen.Items.Value, x => x?.Count == 2);
			Assert.Equal(new[] {"Ингосстрах", "Согаз"}, items.Select(x => x.Name));

			// EnterItem shows the dialog through DialogResult.ExecuteAsync (a WPF window): built as it builds it.
			screen.CurrentItem.Value = items[1];
			// The dialog is built from the selected company's Id, so its OK renames "Согаз" in
			// place.
			await Answer(new EditInsuranceCompany(items[1].Id), d => d.Item.Value.Name = "Согаз-Мед", d => d.OK());
			// "Согаз-Мед" still sorts after "Ингосстрах", so the renamed row remains second.
			items = await Shown(() => screen.Items.Value, x => x[1].Name == "Согаз-Мед");
			// The search matches the INN: "7705" is a prefix of 7705042179 but not of 7736035485,
			// leaving only "Ингосстрах".
			screen.SearchText.Value = "7705";
			Assert.Equal("Ингосстрах", (await Shown(() => screen.Items.Value, x => x.Count == 1)).Single().Name);
			screen.SearchText.Value = "";
			// Clearing the search restores both rows, and items is refreshed so items[0] is the
			// current "Ингосстрах".
			items = await Shown(() => screen.Items.Value, x => x.Count == 2);

			screen.CurrentItem.Value = items[0];
			await screen.Delete();

			Assert.Equal("Согаз-Мед", (await Shown(() => screen.Items.Value, x => x.Count == 1)).Single().Name);
			// Delete hides the company rather than removing the row.
			Assert.True(env.Query(s => s.Get<InsuranceCompany>(items[0].Id)).Result.Hidden);
		}

		// The discount types list opened from the shell over these entities, showing its one type.
		private async Task<(Env, ShellViewModel, AnsweredDiscountTypes)> DiscountTypes(params object[] entities)
		{
			// Passing exactly one discount type is required here, because the wait below expects a
			// count of one.
			var env = Start(entities);
			var shell = Shell(env);
			shell.Navigate(new AnsweredDiscountTypes());
			var screen = await Top<AnsweredDiscountTypes>(shell);
			// Here Items is a plain collection read through Count, not a reactive value.
			await Shown(() => screen.Items.Count, x => x == 1);
			return (env, shell, screen);
		}

		[Fact]
		public async Task Discount_type_is_created_edited_and_deleted_its_cards_moved_to_another()
		{
			var address = new Address { Name = "Аптека 1" };
			var other = new DiscountType(address, Rounding.None) { Name = "Социальная", IsActive = true, DiscountAlgorithmId = DiscountAlgorithmEnum.Fix, DiscountValue = 3 };
			var (env, shell, screen) = await DiscountTypes(address, other);

			// Create opens EditDiscountType in the shell, and the shell's top screen is then the
			// editor.
			screen.Create();
			var edit = await Top<EditDiscountType>(shell);
			(edit.Doc.Value.Name, edit.Doc.Value.DiscountAlgorithmId, edit.Doc.Value.DiscountValue, edit.Doc.Value.IsActive) = ("Пенсионная", DiscountAlgorithmEnum.Fix, 5, true);
			await edit.Save();
			await Shown(() => screen.Items.Count, x => x == 2);
			// Rows are ordered by name, and the new type takes the only address, "Аптека 1".
			Assert.Equal(new[] {("Пенсионная", 5m, "Аптека 1"), ("Социальная", 3m, "Аптека 1")}, screen.Items.Select(x => (x.Name, x.DiscountValue, x.Address.Name)));

			screen.CurrentItem.Value = screen.Items[0];
			screen.Edit();
			edit = await Top<EditDiscountType>(shell);
			(edit.Doc.Value.DiscountValue, edit.Doc.Value.IsActive) = (7, false);
			// Saving sets the value to 7 and makes the type inactive; the list shows the new value
			// after it reloads.
			await edit.Save();
			await Shown(() => screen.Items, x => x[0].DiscountValue == 7);
			// A card attached to "Пенсионная" makes Delete go through DeleteDiscountType instead
			// of deleting at once.
			var card = new DiscountCard(address) { DiscountType = screen.Items[0], Barcode = "12345678", Person = "Сидоров" };
			env.Session(s => s.Save(card)).Wait();

			// The type still has a card: DeleteDiscountType moves it to the type the user picks.
			Dialogs<DeleteDiscountType>(env, d => d.CurrentDiscountType.Value = d.DiscountTypes.Value.Single(), d => d.Ok());
			screen.CurrentItem.Value = screen.Items[0];
			await screen.Delete();

			Assert.Equal("Вы действительно хотите удалить скидку 'Пенсионная'?", screen.Asked);
			Assert.Equal("Социальная", (await Shown(() => screen.Items, x => x.Count == 1)).Single().Name);
			// The only card now belongs to "Социальная".
			Assert.Equal(other.Id, env.Query(s => s.Query<DiscountCard>().Single().DiscountType.Id).Result);
		}

		[Fact]
		public async Task Discount_type_address_is_the_item_of_its_list_all_addresses_or_another_chosen_there()
		{
			var (first, second) = (new Address { Name = "Аптека 1" }, new Address { Name = "Аптека 2" });
			var other = new DiscountType(first, Rounding.None) { Name = "Социальная", IsActive = true, DiscountAlgorithmId = DiscountAlgorithmEnum.Fix, DiscountValue = 3 };
			var (env, shell, screen) = await DiscountTypes(first, second, other);

			// The address box selects Doc.Value.Address among Addresses2 ("Все адреса" first), so it must be that list's item.
			screen.Create();
			var edit = await Top<EditDiscountType>(shell);
			// A new type defaults to Addresses2[1], the first real address, because index 0 is
			// "Все адреса".
			Assert.Same(edit.Addresses2.Value[1], edit.Doc.Value.Address);
			(edit.Doc.Value.Name, edit.Doc.Value.DiscountAlgorithmId, edit.Doc.Value.DiscountValue, edit.Doc.Value.Address) = ("Пенсионная", DiscountAlgorithmEnum.Fix, 5, edit.Addresses2.Value[0]);
			// Choosing index 0, all addresses, stores the type with no address, as the final check
			// shows.
			await edit.Save();
			await Shown(() => screen.Items.Count, x => x == 2);

			// By name order Items[1] is "Социальная", which still has address "Аптека 1",
			// Addresses2[1].
			screen.CurrentItem.Value = screen.Items[1];
			screen.Edit();
			edit = await Top<EditDiscountType>(shell);
			Assert.Same(edit.Addresses2.Value[1], edit.Doc.Value.Address);
			// Index 2 is "Аптека 2", because the addresses follow "Все адреса" in the order first,
			// second.
			edit.Doc.Value.Address = edit.Addresses2.Value[2];
			await edit.Save();
			var items = await Shown(() => screen.Items, x => x[1].Address?.Name == "Аптека 2");
			Assert.Equal(new[] {("Пенсионная", null), ("Социальная", "Аптека 2")}, items.Select(x => (x.Name, x.Address?.Name)));
		}

		[Fact]
		public async Task Bonus_card_is_created_edited_and_hidden_through_its_screen()
		{
			var address = new Address { Name = "Аптека 1" };
			// A bonus type: its accrual, payment and percentage values are stored as given; the
			// test only checks its name.
			var type = new DiscountType(address, Rounding.None) { Name = "Бонусы", IsActive = true, DiscountAlgorithmId = DiscountAlgorithmEnum.Bonus, BonusAccuralValue = 10, BonusPaymentValue = 1, BonusPercentPayment = 20 };
			var env = Start(address, type);
			var screen = Open(new AnsweredBonusCards());
			await Shown(() => screen.DiscountTypes.Value, x => x.Count == 1);
			Action<EditBonusCard> fill = x => (x.Doc.Value.DiscountType, x.Doc.Value.Barcode, x.Doc.Value.Person) = (x.DiscountTypes.Value.Single(), "2001", "Петров");
			// The runner calls fill through a lambda, so reassigning fill later takes effect;
			// passing fill itself would keep the first delegate.
			Dialogs<EditBonusCard>(env, x => fill(x), x => x.Save());

			await screen.Create();
			var card = (await Shown(() => screen.Items.Value, x => x?.Count == 1)).Single();
			Assert.Equal(("2001", "Петров", "Бонусы", "Аптека 1"), (card.Barcode, card.Person, card.DiscountType.Name, card.AddressName));
			// This screen takes its selection through SelectionChanged rather than CurrentItem.
			screen.SelectionChanged(card);
			fill = x => x.Doc.Value.Person = "Петров П.П.";
			await screen.Edit();
			card = (await Shown(() => screen.Items.Value, x => x.Single().Person != "Петров")).Single();
			Assert.Equal(("2001", "Петров П.П."), (card.Barcode, card.Person));

			screen.SelectionChanged(card);
			await screen.Delete();

			Assert.Empty(await Shown(() => screen.Items.Value, x => x.Count == 0));
			// As with the other cards, Delete hides the bonus card instead of removing it.
			Assert.True(env.Query(s => s.Get<BonusCard>(card.Id)).Result.Hidden);
		}

		[Fact]
		public async Task Gift_card_group_is_created_its_numbers_edited_picked_and_deleted()
		{
			var env = Start(new Address { Name = "Аптека 1" });
			var shell = Shell(env);
			shell.Navigate(new AnsweredGiftCards());
			var screen = await Top<AnsweredGiftCards>(shell);
			// A non-null list, empty here, shows that the screen's first load has finished.
			await Shown(() => screen.Items.Value, x => x != null);

			screen.Create();
			// The editor opened in the shell by Create.
			var edit = await Top<EditGiftCards>(shell);
			(edit.Doc.Value.Name, edit.Doc.Value.Nominal) = ("Подарок 500", 500);
			foreach (var number in new[] {"0001", "0002"}) {
				// Each number goes through NewBarcode and Add, giving a group with lines "0001"
				// and "0002".
				edit.NewBarcode.Value = number;
				edit.Add();
			}
			await edit.Save();
			var group = (await Shown(() => screen.Items.Value, x => x.Count == 1)).Single();
			screen.CurrentItem.Value = group;
			// Lines load for the selected group, in the order they were added.
			Assert.Equal(new[] {"0001", "0002"}, (await Shown(() => screen.Lines.Value, x => x?.Count == 2)).Select(x => x.Barcode));

			screen.Edit();
			edit = await Top<EditGiftCards>(shell);
			// Lines[1] is "0002"; it is deleted, then a scanned "0003" is added as a new line.
			edit.CurrentLine.Value = edit.Lines[1];
			edit.Delete();
			((IBarcodeAware)edit).BarcodeScanned("0003");
			await edit.Save();
			// The reload replaces the group object, so the wait compares references until a new
			// instance appears, then selects it.
			screen.CurrentItem.Value = (await Shown(() => screen.Items.Value, x => x[0] != group)).Single();
			var lines = await Shown(() => screen.Lines.Value, x => x.Count == 2 && x[1].Barcode == "0003");
			Assert.Equal(new[] {"0001", "0003"}, lines.Select(x => x.Barcode));
			// The cashier picks one of the group's cards: the first is offered.
			var pick = new GiftCardType(lines);
			// OK with no card chosen keeps the first line as CurrentCard and does not cancel.
			pick.OK();
			Assert.Equal(("0001", false), (pick.CurrentCard.Value.Barcode, pick.WasCancelled));

			await screen.Delete();

			Assert.Empty(await Shown(() => screen.Items.Value, x => x.Count == 0));
			// Deleting a group removes its gift cards from the database: none are left, not just
			// hidden ones.
			Assert.Equal(0, env.Query(s => s.Query<GiftCard>().Count()).Result);
		}

		[Fact]
		public async Task Catalog_list_is_added_its_lines_picked_changed_and_removed_then_the_list_hidden()
		{
			var env = Start(new Address { Name = "Аптека 1" }, new Catalog("Аспирин 500 мг"), new Catalog("Парацетамол 200 мг"), new Catalog("Аспирин кардио 100 мг"));
			var shell = Shell(env);
			shell.Navigate(new AnsweredCatalogLists());
			var screen = await Top<AnsweredCatalogLists>(shell);
			// The first picker closes without EnterItem; later ones select rows.
			var closePicker = true;
			// A single runner answers all three dialogs of this flow, dispatched on the model's
			// type.
			env.ResultRunner = async x => {
				var model = ((DialogResult)x).Model;
				if (model is AddCatalogList add) {
					add.Item.Name = "Жаропонижающие";
					await add.OK();
				}
				// The picker: the user selects the first two rows of the grid and presses Enter. The first time, the user
				// closes the window instead; a cancelled dialog throws, as DialogResult's does.
				else if (model is Catalogs picker) {
					// The picker is activated here, and once its three catalogs have loaded, the
					// first two rows, the two aspirins in name order, are selected.
					picker.SelectedItems.AddRange((await Shown(() => Open(picker).Items.Value, v => v?.Count == 3)).Take(2));
					if (closePicker) {
						closePicker = false;
						// An untouched picker is cancelled; throwing like DialogResult makes the
						// first edit.Add fail with OperationCanceledException and add no lines.
						if (picker.WasCancelled)
							throw new OperationCanceledException();
						return;
					}
					// EnterItem takes the selected rows as new lines of the list.
					picker.EnterItem();
				}
				else
					await Answer((EditCatalogListItem)model, d => d.CatalogTerm.Value = "парацетамол", async d => {
						// The term "парацетамол" narrows the catalogs to one, which becomes the
						// line's new product.
						d.CurrentCatalog.Value = (await Shown(() => d.Catalogs.Value, v => v?.Count == 1)).Single();
						d.OK();
					});
			};

			await screen.Add();
			var edit = await Top<EditCatalogList>(shell);
			// ThrowsAnyAsync also accepts exceptions derived from OperationCanceledException.
			await Assert.ThrowsAnyAsync<OperationCanceledException>(edit.Add);
			Assert.Empty(edit.Lines);
			await edit.Add();
			Assert.Equal(new[] {"Аспирин 500 мг", "Аспирин кардио 100 мг"}, edit.Lines.Select(x => x.CatalogName));
			edit.CurrentLine.Value = edit.Lines[0];
			// Lines[0], "Аспирин 500 мг", becomes "Парацетамол 200 мг", leaving the lines
			// [Парацетамол, Аспирин кардио].
			await edit.EditLine();
			edit.CurrentLine.Value = edit.Lines[1];
			// Deleting Lines[1], "Аспирин кардио", leaves only paracetamol.
			await edit.Delete();

			// A second editor loaded by the list's Id shows what was stored in the database, not
			// the first editor's state.
			var saved = new EditCatalogList(edit.CatalogList.Value.Id);
			await saved.Load();
			Assert.Equal("Парацетамол 200 мг", saved.Lines.Single().CatalogName);
			var list = (await Shown(() => screen.Items.Value, x => x?.Count == 1)).Single();
			Assert.Equal(("Жаропонижающие", "Аптека 1"), (list.Name, list.Address.Name));
			screen.CurrentItem.Value = list;
			await screen.Delete();
			Assert.Empty(await Shown(() => screen.Items.Value, x => x.Count == 0));
		}

		[Fact]
		public async Task Priority_is_added_for_all_addresses_narrowed_to_one_and_hidden()
		{
			var address = new Address { Name = "Аптека 1" };
			var product = new Product("Аспирин 500 мг");
			var env = Start(address, product.Catalog, product);
			var screen = Open(new AnsweredPriorities());
			Func<EditPriority, Task> fill = null;
			env.ResultRunner = async x => {
				// Loaded activates the dialog and waits for its DbReloadToken before fill runs.
				var dialog = await Loaded((EditPriority)((DialogResult)x).Model);
				await fill(dialog);
				await dialog.OK();
			};

			// The user types a part of the name and picks the product found.
			fill = async d => {
				d.ItemProduct.Term.Value = "аспирин";
				// Typing part of a name filters ItemProduct.Items down to the one product, which
				// is then chosen.
				d.ItemProduct.Current.Value = (await Shown(() => d.ItemProduct.Items, y => y.Count == 1)).Single();
			};
			await screen.Add();
			var rule = screen.Items.Single();
			// A null Address is the rule for all addresses.
			Assert.Equal(("Аспирин 500 мг", null), (rule.Product.Name, rule.Address));
			screen.CurrentItem.Value = rule;
			fill = d => { d.ItemAddress.Current.Value = d.ItemAddress.Items.Single(y => y.Name == "Аптека 1"); return Task.CompletedTask; };
			await screen.Edit();
			// Update is called after Edit, and again after Delete, before the list is checked.
			screen.Update();
			rule = (await Shown(() => screen.Items, x => x.Count == 1 && x[0].Address != null)).Single();
			Assert.Equal(("Аспирин 500 мг", "Аптека 1"), (rule.Product.Name, rule.Address.Name));

			screen.CurrentItem.Value = rule;
			await screen.Delete();
			screen.Update();

			Assert.Empty(await Shown(() => screen.Items, x => x.Count == 0));
			// Delete hides the priority rule, and its row remains.
			Assert.True(env.Query(s => s.Get<Priority>(rule.Id)).Result.Hidden);
		}

		[Fact]
		public async Task Product_inquiries_are_added_from_the_catalogue_and_as_free_text_and_one_hidden()
		{
			var product = new Product("Аспирин 500 мг");
			var env = Start(new Address { Name = "Аптека 1" }, product.Catalog, product);
			// The login's name is stored as each inquiry's Clerk.
			env.Login.Value.Name = "Иванова";
			// The addresses are loaded before the inquiries are added; both inquiries end up with
			// "Аптека 1".
			await Shell(env).LoadAddresses();
			// Frontend shows AddProductInquiry through its ExecuteAsync; Frontend itself needs WPF, so it is shown here.
			foreach (var (term, comment) in new[] {("аспирин", "к пятнице"), ("Нурофен форте", "")}) {
				var add = await Loaded(new AddProductInquiry());
				add.ProductTerm.Value = term;
				var found = await Shown(() => add.Products.Value, x => x != null);
				// "аспирин" finds one product, which gets linked; "Нурофен форте" finds none, so
				// SingleOrDefault gives null and the inquiry is kept as free text.
				add.CurrentProduct.Value = found.SingleOrDefault();
				add.Comment.Value = comment;
				await add.OK();
				Assert.False(add.WasCancelled);
			}
			var screen = Open(new AnsweredProductInquiries());
			var items = await Shown(() => screen.Items.Value, x => x?.Count == 2);
			// The last element is true only for the inquiry linked to the catalogue product.
			Assert.Equal(new[] {("Аспирин 500 мг", "к пятнице", "Иванова", "Аптека 1", true), ("Нурофен форте", "", "Иванова", "Аптека 1", false)},
				items.OrderBy(x => x.Name).Select(x => (x.Name, x.Comment, x.Clerk, x.Address.Name, x.ProductGuidId == product.GuidId)));

			screen.CurrentItem.Value = items.Single(x => x.Name == "Нурофен форте");
			await screen.Delete();

			Assert.Equal("Аспирин 500 мг", (await Shown(() => screen.Items.Value, x => x.Count == 1)).Single().Name);
		}

		[Fact]
		public async Task Mkb_catalogue_shows_its_roots_opens_a_branch_finds_a_code_and_returns_the_leaf_path()
		{
			// A root node with one child; the child refers to it both through ParentCode and
			// Parent.
			var root = new MkbCatalogName { Code = "A00-B09", Name = "Кишечные инфекции", NodeCount = 1 };
			var env = Start(root, new MkbCatalogName { Code = "A00", Name = "Холера", ParentCode = "A00-B09", Parent = root });
			string chosen = null;
			// The callback receives the chosen node and its path, and the test keeps the path.
			var screen = new MkbCatalog(null, (node, path) => chosen = path);

			// The first root is selected by another subscriber of Items: waited for itself.
			var top = (await Shown(() => screen.Items.Value, x => x?.FirstOrDefault()?.IsSelected == true)).Single();
			// Childs already reports one entry before the branch is entered.
			Assert.Equal(("Кишечные инфекции", 1, true), (top.Name, top.Childs.Value.Count, top.IsSelected));
			screen.SetCurrent(top);
			screen.EnterItem();
			// Waits until the single child is a node other than the root itself.
			Assert.Equal("Холера", (await Shown(() => top.Childs.Value, x => x.Count == 1 && x[0].Id != top.Id)).Single().Name);
			// "A00" matches both codes, "A00-B09" and "A00", so the search shows two items.
			screen.SearchBehavior.ActiveSearchTerm.Value = "A00";
			var found = await Shown(() => screen.Items.Value, x => x.Count == 2);
			screen.SetCurrent(found.Single(x => x.Code == "A00"));
			screen.EnterItem();

			// The path joins the catalogue's title and each level's code and name with " -> ".
			Assert.Equal("Справочник МКБ 10 -> A00-B09 Кишечные инфекции -> A00 Холера", chosen);
		}

		[Fact]
		public async Task Tags_list_the_available_lots_of_the_addresses_found_by_name_and_one_is_picked()
		{
			var address = new Address { Name = "Аптека 1" };
			var stock = new[] {
				new Stock { Address = address, Product = "Аспирин", Barcode = "4601234567893", Quantity = 3, RetailCost = 150, Status = StockStatus.Available },
				new Stock { Address = address, Product = "Бинт", Barcode = "4607000000019", Quantity = 1, RetailCost = 40, Status = StockStatus.Available },
				// Sold out and in transit: no tag.
				new Stock { Address = address, Product = "Вата", Quantity = 0, RetailCost = 30, Status = StockStatus.Available },
				new Stock { Address = address, Product = "Глюкоза", Quantity = 2, RetailCost = 60, Status = StockStatus.InTransit },
			};
			// The address is saved before the stock rows that refer to it.
			Start(new object[] {address}.Concat(stock).ToArray());
			var screen = Open(new Tags());

			// Of the four lots, only the two that are available and in stock get tags.
			var lines = await Shown(() => screen.Lines.Value, x => x?.Count == 2);
			Assert.Equal(new[] {("Аспирин", 150m, "Аптека 1"), ("Бинт", 40m, "Аптека 1")}, lines.Select(x => (x.Product, x.RetailCost.Value, x.AddressName)));
			// "4607" matches the start of the bandage's barcode only, leaving one line.
			screen.SearchText.Value = "4607";
			lines = await Shown(() => screen.Lines.Value, x => x.Count == 1);
			var pick = new SelectTag(lines);
			pick.CurrentItem.Value = lines[0];
			// EnterItem confirms the picked line, which stays the current item.
			pick.EnterItem();
			Assert.Equal("Бинт", pick.CurrentItem.Value.Product);
		}
	}
}
