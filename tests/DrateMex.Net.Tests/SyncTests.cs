extern alias server;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using DrateMex.Contract;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Log;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.Views.Login;
using Caliburn.Micro;
using log4net;
using Ionic.Zip;
using NHibernate.Linq;
using Xunit;
using CatalogName = DrateMex.Net.Client.ViewModels.Inventory.CatalogName;
using DialogResult = DrateMex.Net.Client.Models.Results.DialogResult;
using Server = server::DrateMex.Server.Server;

namespace DrateMex.Net.Tests
{
	// The exchange with the company server (the stand-in on loopback): sign-in, password reset, sync, program update,
	// operations journal.
	[Collection("Database")]
	public class SyncTests : IDisposable
	{
		private const uint AppId = 7;
		private readonly Server server = new Server(18470).Start();
		private readonly Client.Config.Config config = TestDatabase.FreshConfig();

		// The user's answers to the dialogs the screens open, by the dialog's type.
		private Func<object, Task> user;
		private readonly Func<Type, string, object> ioc = IoC.GetInstance;

		public SyncTests()
		{
			config.BaseUrl = server.Url;
			// The shell's Trace reads the program's log: configured once, as the program's start does.
			if (!LogManager.GetRepository(typeof(Program).Assembly).Configured)
				Program.ConfigureLogging(config);
			// No window manager: the program's one does not load without WPF (ShowMessageBox's MessageBoxButton).
			IoC.GetInstance = (type, key) => null;
		}

		public void Dispose()
		{
			IoC.GetInstance = ioc;
			Env.Current?.Shell?.CancelDisposable.Dispose();
			server.Dispose();
		}

		// The program's database and a shell over it. The windows of the results are played here: a dialog's
		// screen is answered by the user (a cancelled ICancelable one cancels, as DialogResult does); a wait
		// dialog's task is awaited, as TaskResult.Execute does (its WindowManager.ShowFixedDialog needs WPF's Window).
		private ShellViewModel Shell()
		{
			var env = AppBootstrapper.InitDatabase(config);
			env.ResultRunner = async result => {
				if (result is TaskResult wait) {
					if (wait.Task.Status == TaskStatus.Created)
						wait.Task.Start(TaskScheduler.Default);
					await wait.Task;
					return;
				}
				var dialog = ((DialogResult)result).Model;
				await user(dialog);
				if ((dialog as ICancelable)?.WasCancelled == true)
					throw new OperationCanceledException();
			};
			return new ShellViewModel(env);
		}

		// Anna, an employee of a stock-keeping copy serving one address, signs in at the first start of the copy, which
		// loads the copy's data from the server; data: the rows of the database before that start.
		private async Task<ShellViewModel> SignIn(Action<NHibernate.ISession> data = null)
		{
			var shell = Shell();
			server.AddUser("anna", "secret", "Анна Петрова", homeAppId: AppId);
			server.AddApp("anna", AppId, "Аптека 1");
			server.AddRow("Addresses", new { Id = 1u, Name = "Ленина, 1", Available = true });
			if (data != null)
				await shell.Env.Session(data);
			user = async dialog => {
				if (dialog is FirstLogin first)
					await SignsInFirst(first, "anna", "secret");
			};
			await shell.Start();
			return shell;
		}

		// FirstLogin.OK needs WPF (MessageBox.Show in its body and in Name's change handler): its request is made here,
		// the copies are taken through its own GetAppCopies.
		private static async Task SignsInFirst(FirstLogin first, string name, string password)
		{
			using (var client = await first.GetHttpClient())
				first.LoginAttrs = await client.PostApi<UserAttr>("Identity/Auth", new { Name = name, Password = password }, default);
			first.LoginAttrs.Password = password;
			first.WasCancelled = false;
			Assert.True(await first.GetAppCopies(null, first.LoginAttrs));
		}

		// AuthEmployee: the employee chosen, the password typed, OK.
		private static Func<object, Task> SignsIn(string identity, string password) => async dialog => {
			var auth = (AuthEmployee)dialog;
			await auth.Load();
			auth.CurrentLogin.Value = auth.Logins.Value.Single(x => x.Identity == identity);
			auth.Password.Value = password;
			await auth.OK();
		};

		private static int Count(string sql)
		{
			using (var connection = TestDatabase.Open())
				return connection.ExecuteScalar<int>(sql);
		}

		[Fact]
		public async Task First_login_confirms_the_phone_loads_the_copy_and_its_employee_signs_in_at_the_next_start()
		{
			var boris = server.AddUser("boris", "pass1", phone: "+79160000001", phoneConfirmationRequired: true, homeAppId: AppId);
			server.AddApp("boris", AppId, "Аптека 1");
			server.AddApp("boris", 8, "Аптека 2");
			server.AddUser("anna", "secret", "Анна Петрова", homeAppId: AppId, permissions: "CASH");
			var shell = Shell();
			var env = shell.Env;
			string[] copies = null;
			PostUpdate post = null;
			user = async dialog => {
				switch (dialog) {
					case FirstLogin first:
						// As FirstLogin.OK, whose body needs WPF, and so does AuthBase.SpecifyPhoneNumber (WindowManager.
						// ShowMessageBox with MessageBoxButton): the phone dialogs and the copies through their own screens.
						using (var client = await first.GetHttpClient())
							first.LoginAttrs = await client.PostApi<UserAttr>("Identity/Auth", new { Name = "+79160000001", Password = "pass1" }, default);
						Assert.True(first.LoginAttrs.PhoneConfirmationRequired);
						await env.ResultRunner(new DialogResult(new PhoneNumber(first.LoginAttrs.Id)));
						var confirm = new ConfirmPhoneNumber(first.LoginAttrs.Id, "+79169999999");
						await env.ResultRunner(new DialogResult(confirm));
						first.LoginAttrs = confirm.UserAttrs;
						first.LoginAttrs.Password = "pass1";
						first.WasCancelled = false;
						Assert.True(await first.GetAppCopies(null, first.LoginAttrs));
						break;
					case PhoneNumber phone:
						phone.Name.Value = "+79169999999";
						await phone.OK();
						break;
					case ConfirmPhoneNumber code:
						code.Code.Value = server.SmsCodes["+79169999999"];
						await code.OK();
						break;
					case SelectProgramCopy select:
						copies = select.Items.Select(x => x.DisplayName).ToArray();
						select.CurrentItem = select.Items[0];
						select.OK();
						break;
					case PostUpdate summary:
						post = summary;
						summary.ShowNewDocs();
						break;
				}
			};

			// The first start: the phone login, its confirmation by the SMS code, the copy chosen, its data loaded.
			await shell.Start();

			Assert.False(boris.PhoneConfirmationRequired);
			Assert.Equal("+79169999999", boris.Phone);
			Assert.Equal(new[] { "[7] - <Аптека 1>", "[8] - <Аптека 2>" }, copies);
			Assert.Equal((AppId, "Аптека 1", true, "boris"), (env.App.Value.Id, env.App.Value.Name, env.App.Value.IsStockEnabled, env.Login.Value.Identity));
			Assert.Equal(2, Count("select count(*) from Logins"));
			Assert.NotEqual(DateTime.MinValue, env.LocalSettings.Value.LastSync);
			Assert.NotNull(post);
			// What the summary opened stays open over the main screen.
			Assert.Equal(new[] { typeof(Main), typeof(WaybillsViewModel) }, shell.Items.Select(x => x.GetType()));
			shell.CancelDisposable.Dispose();

			// The next start: an employee of the copy. AuthEmployee.OK reports a refused password through
			// WindowManager.TryWarn (MessageBox): the server's refusal is read here.
			using (var client = await new AuthEmployee().GetHttpClient()) {
				var refusal = await Assert.ThrowsAsync<EndUserException>(() => client.PostApi<UserAttr>("Identity/Auth", new { Identity = "anna", Value = "wrong" }, default));
				Assert.Equal("Неверное имя пользователя или пароль", refusal.Message);
			}
			shell = Shell();
			user = SignsIn("anna", "secret");
			await shell.Start();
			Assert.Equal(("anna", true), (shell.Login.Identity, shell.Login.HasCashPermission()));
			Assert.IsType<Main>(shell.ActiveItem);
		}

		[Fact]
		public async Task First_start_takes_the_copys_settings_with_the_requisites_of_its_address()
		{
			// The copy's settings as another install of it uploaded them.
			var id = Guid.NewGuid();
			server.AddRow("Settings", new { Id = id, FreeSale = true });
			server.AddRow("WaybillSettings", new { Id = 1u, SettingsId = id, BelongsToAddressId = 1u, Name = "ООО Аптека", Inn = "7701000000" });

			var shell = await SignIn();

			var waybill = Assert.Single(shell.Env.Settings.Value.Waybills);
			Assert.Equal((1u, "ООО Аптека", "7701000000"), (waybill.BelongsToAddress.Id, waybill.Name, waybill.Inn));
			Assert.Equal(1, Count("select count(*) from Settings"));
		}

		[Fact]
		public async Task Password_reset_at_the_first_login_goes_on_to_the_program_copy()
		{
			server.AddUser("boris", "pass1", homeAppId: AppId);
			server.AddApp("boris", AppId, "Аптека 1");
			var shell = Shell();
			user = async dialog => {
				switch (dialog) {
					case FirstLogin first:
						await first.Reset();
						break;
					case Reset reset:
						reset.Name.Value = "boris";
						await reset.OK();
						break;
					case ConfirmReset confirm:
						confirm.Code.Value = server.SmsCodes["boris"];
						await confirm.OK();
						break;
				}
			};

			await shell.Authenticate();

			Assert.Equal((AppId, "boris"), (shell.Env.App.Value.Id, shell.Login.Identity));
		}

		[Fact]
		public async Task Password_reset_by_sms_code_gives_a_password_that_signs_in()
		{
			var shell = await SignIn();
			string password = null;
			// AuthEmployee.Reset, then ConfirmReset: a wrong code is refused (the server's answer to its OkAction; its
			// OK shows that through WindowManager.TryWarn, MessageBox), the code sent by SMS gives the new password.
			user = async dialog => {
				switch (dialog) {
					case AuthEmployee auth:
						await auth.Load();
						await auth.Reset();
						password = auth.Password.Value;
						break;
					case ConfirmReset confirm:
						confirm.Code.Value = "000000";
						using (var client = await confirm.GetHttpClient())
							await Assert.ThrowsAsync<EndUserException>(() => confirm.OkAction(client));
						confirm.Code.Value = server.SmsCodes["anna"];
						await confirm.OK();
						break;
				}
			};
			await shell.Authenticate();
			Assert.NotEqual("secret", password);

			user = SignsIn("anna", password);
			await shell.Authenticate();
			Assert.Equal(password, shell.Login.GetPassword());
		}

		[Fact]
		public async Task Employee_gives_the_contact_for_password_reset_codes_confirmed_by_a_code_sent_there()
		{
			var shell = await SignIn();
			user = async dialog => {
				switch (dialog) {
					case SetupPasswordReset setup:
						setup.Name.Value = "+79165555555";
						await setup.OK();
						break;
					case SetupConfirm confirm:
						confirm.Code.Value = server.SmsCodes["+79165555555"];
						await confirm.OK();
						break;
				}
			};

			await shell.ShowSetupPasswordReset();

			Assert.Equal("+79165555555", server.Users.Single(x => x.Identity == "anna").Phone);
		}

		[Fact]
		public async Task Sync_sends_local_changes_imports_the_servers_a_second_sync_sends_nothing_new_and_a_new_install_loads_them()
		{
			var doctor = new Doctor("Иванова И.И.");
			Catalog catalog = null;
			var group = new GiftCardsGroup("Сертификаты 500");
			server.AddRow("CatalogNames", new { Id = 1u, Name = "Настойка пиона" });
			// The changes made before the data update of the first start, which keeps them for the sync.
			var shell = await SignIn(s => {
				doctor.Save(s);
				// CreateCatalog.OK: a custom catalog form of a name of the server's catalogue, and its product.
				var name = new CatalogName { Id = 1, Name = "Настойка пиона" };
				s.Save(name);
				catalog = new Catalog("Настойка пиона фл. 25мл") { Name = name, Form = "фл. 25мл" };
				s.Save(catalog);
				s.Save(new Product(catalog));
				var address = new Address(1, "Ленина, 1") { Available = true };
				s.Save(address);
				group.Addresses.Add(address);
				s.Save(group);
			});
			var env = shell.Env;
			var serverDoctor = Guid.NewGuid();
			server.AddRow("Doctors", new { Id = serverDoctor, Name = "Сидоров С.С.", IsNew = true, Hidden = false });
			var changed = new System.Collections.Generic.List<Type>();
			env.Bus.Listen<DbChangedMessage>().Subscribe(x => changed.Add(x.Type));

			// The screen's sync tells the open screens what came.
			await ((SlimScreen)shell.ActiveItem).Sync();

			Assert.Contains(server.GetTable("Doctors").Rows.Cast<System.Data.DataRow>(), x => x["Id"].ToString() == doctor.Id.ToString());
			Assert.Contains(server.GetTable("Catalogs").Rows.Cast<System.Data.DataRow>(), x => x["GuidId"].ToString() == catalog.GuidId.ToString());
			Assert.Equal("Сидоров С.С.", await env.Query(s => s.Get<Doctor>(serverDoctor).Name));
			Assert.Contains(typeof(Doctor), changed);
			Assert.Equal(0, Count("select count(*) from Doctors where IsNew = 1")
				+ Count("select count(*) from Catalogs where IsNew = 1") + Count("select count(*) from Products where IsNew = 1"));

			// The background loop the shell started runs the next sync when a screen asks for it.
			await ((SlimScreen)shell.ActiveItem).BackgroundSyncAndWait(TimeSpan.FromSeconds(30));

			Assert.Equal(2, server.SyncRequests.Count);
			var second = server.SyncRequests[1];
			Assert.Equal(server.SyncRequests[0]["Token"], second["PrevToken"]);
			Assert.Equal(2, server.GetTable("Doctors").Rows.Count);
			// Nothing new came, and the sync is recorded: the next one goes on from it.
			Assert.Equal(Guid.Parse((string)second["Token"]), await env.Query(s => s.Query<LocalSettings>().First().ServerLastSyncToken));

			// A new install of the copy: its first start loads what the syncs sent.
			shell.CancelDisposable.Dispose();
			TestDatabase.FreshConfig();
			shell = Shell();
			await shell.Start();
			Assert.NotEqual(DateTime.MinValue, shell.Env.LocalSettings.Value.LastSync);
			Assert.Equal((1, 1), (Count($"select count(*) from Catalogs where GuidId = '{catalog.GuidId}'"),
				Count($"select count(*) from GiftCardsGroupAddresses where GiftCardsGroupId = '{group.Id}'")));
		}

		[Fact]
		public async Task First_start_loads_the_addresses_and_catalogue_of_the_stand_ins_data_folder()
		{
			// The folder README starts the stand-in with (stubs/DrateMex.Server/data, copied beside the tests).
			server.AddTables(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));

			var shell = await SignIn();

			Assert.Equal(new[] { "Ленина, 1", "Мира, 5" }, shell.Addresses.Select(x => x.Name));
			// The scan finds the product of a barcode, as the waybill and the till look it up.
			var found = await shell.Env.Query(s => Client.ViewModels.Inventory.Frontend.Keyboard.Match(s, "4607027001018"));
			Assert.Equal(("Парацетамол табл. 500мг N10", "Фармстандарт"), (found.Product.Name, found.Producer.Name));
		}

		[Fact]
		public async Task Background_sync_takes_no_request_while_the_copy_keeps_no_stock()
		{
			var shell = await SignIn();
			shell.Env.App.Value.IsStockEnabled = false;

			((SlimScreen)shell.ActiveItem).BackgroundSync();

			for (var i = 0; i < 100 && shell.Env.NeedBackgroundSync.IsSet; i++)
				await Task.Delay(20);
			Assert.False(shell.Env.NeedBackgroundSync.IsSet);
			Assert.Empty(server.SyncRequests);
		}

		[Fact]
		public async Task Failed_data_update_of_the_first_start_still_opens_the_main_screen()
		{
			// A table this program does not have: the import refuses the answer.
			server.AddRow("Unknown", new { Id = 1 });

			var shell = await SignIn();

			Assert.IsType<Main>(shell.ActiveItem);
			Assert.Equal(DateTime.MinValue, shell.Env.LocalSettings.Value.LastSync);
			// The next start finds the copy without employees: the first login again, over the copy kept.
			shell.CancelDisposable.Dispose();
			shell = Shell();
			await shell.Start();
			Assert.Equal((AppId, "anna"), (shell.Env.App.Value.Id, shell.Login.Identity));
		}

		[Fact]
		public async Task Server_error_during_sync_is_reported_and_the_next_sync_sends_the_changes()
		{
			var shell = await SignIn();
			var screen = (SlimScreen)shell.ActiveItem;
			var doctor = new Doctor("Иванова И.И.");
			await screen.Session(s => doctor.Save(s));
			server.FailStocks = 1;

			// The screen's Sync fails with the server's answer; TaskResult shows it by WindowManager.TryError (MessageBox).
			var error = await Assert.ThrowsAsync<ServerException>(screen.Sync);

			Assert.Equal("Сбой сервера при синхронизации", error.Message);
			Assert.Null(server.GetTable("Doctors"));
			Assert.Equal(1, Count("select count(*) from Doctors where IsNew = 1"));

			await screen.Sync();

			Assert.Equal(doctor.Id.ToString(), server.GetTable("Doctors").Rows[0]["Id"].ToString());
			Assert.Equal(0, Count("select count(*) from Doctors where IsNew = 1"));
		}

		[Fact]
		public async Task Update_of_the_first_start_downloads_a_newer_program_for_the_next_start()
		{
			config.RootDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dratemex-update-" + Guid.NewGuid().ToString("N"))).FullName;
			byte[] Bin(string version)
			{
				using (var zip = new ZipFile())
				using (var stream = new MemoryStream()) {
					zip.AddEntry("Updater.exe", new byte[] { 0x4d, 0x5a });
					zip.AddEntry("version.txt", version);
					zip.Save(stream);
					return stream.ToArray();
				}
			}

			try {
				server.BinUpdate = Bin("99.1.0.0");
				var shell = await SignIn();
				var pending = BinHelper.GetPendingUpdate(config);
				Assert.Equal(new Version(99, 1, 0, 0), pending.Version);
				Assert.True(File.Exists(Path.Combine(pending.Dir, "Updater.exe")));
				// The copy's data came too: its employee signs in at the next start.
				Assert.NotEqual(DateTime.MinValue, shell.Env.LocalSettings.Value.LastSync);
				shell.CancelDisposable.Dispose();
				shell = Shell();
				user = SignsIn("anna", "secret");
				await shell.Start();
				Assert.Equal("anna", shell.Login.Identity);
			}
			finally {
				Directory.Delete(config.RootDir, true);
			}
		}

		[Fact]
		public async Task Operations_journal_search_returns_the_entries_the_sync_sent()
		{
			var shell = await SignIn();
			var env = shell.Env;
			var login = env.Login.Value;
			var address = await env.Query(s => s.Get<Address>(1u));
			await env.Session(s => {
				s.Save(new ClientDocumentLog(new WriteoffDoc(address, env.App.Value, login) { NumberDoc = "17" }, DocumentLogAction.Post, login));
				s.Save(new ClientDocumentLog(new ReturnDoc(address, env.App.Value, login) { NumberDoc = "18" }, DocumentLogAction.Post, login));
			});

			// The server's list of the copy's cashiers comes with the sync.
			server.AddRow("Cashiers", new { Id = login.Id, Name = login.Name, Identity = login.Identity });
			await ((SlimScreen)shell.ActiveItem).Sync();

			Assert.Equal(0, Count("select count(*) from document_logs"));
			// The journal opened for write-offs with the number searched (as a document's screen opens it), every
			// cashier ticked.
			var journal = new ActionLog(LogDocType.WriteoffDoc, "17");
			await journal.Load();
			var item = Assert.Single(await journal.Build());
			Assert.Equal(("17", "Анна Петрова", DocumentLogAction.Post), (item.DocumentNumber, item.LoginName, item.Action));
		}
	}
}
