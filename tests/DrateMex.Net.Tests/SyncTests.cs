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
using Xunit;
using App = DrateMex.Net.Client.Models.App;
using CatalogName = DrateMex.Net.Client.ViewModels.Inventory.CatalogName;
using DialogResult = DrateMex.Net.Client.Models.Results.DialogResult;
using Server = server::DrateMex.Server.Server;
using ServerUser = server::DrateMex.Server.ServerUser;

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

		// Anna, an employee of a stock-keeping copy serving one address, signs in as the shell starts.
		private async Task<ShellViewModel> SignIn(bool syncOnStart = false, Action<NHibernate.ISession> data = null)
		{
			var shell = Shell();
			var attrs = server.AddUser("anna", "secret", "Анна Петрова", homeAppId: AppId);
			await shell.Env.Session(s => {
				s.Save(new App { Id = AppId, Name = "Аптека 1", IsStockEnabled = true });
				s.Save(new Address { Id = 1, Name = "Ленина, 1", Available = true });
				data?.Invoke(s);
			});
			Store(attrs);
			user = SignsIn("secret");
			shell.SyncOnStart = syncOnStart;
			await shell.Start();
			return shell;
		}

		// AuthEmployee: the only employee is preselected, the password typed, OK.
		private static Func<object, Task> SignsIn(string password) => async dialog => {
			var auth = (AuthEmployee)dialog;
			await auth.Load();
			auth.Password.Value = password;
			await auth.OK();
		};

		// An employee of the copy as the sync stores them, under the server's id.
		private static void Store(ServerUser user)
		{
			using (var connection = TestDatabase.Open())
				connection.Execute("insert into Logins (Id, Identity, Name) values (@Id, @Identity, 'Анна')", user);
		}

		private static int Count(string sql)
		{
			using (var connection = TestDatabase.Open())
				return connection.ExecuteScalar<int>(sql);
		}

		[Fact]
		public async Task Employee_signs_in_and_first_login_confirms_the_phone_by_sms_code()
		{
			var boris = server.AddUser("boris", "pass1", phone: "+79160000001", phoneConfirmationRequired: true, homeAppId: AppId);
			server.AddApp("boris", AppId, "Аптека 1");
			server.AddApp("boris", 8, "Аптека 2");
			var shell = Shell();
			var env = shell.Env;
			string[] copies = null;
			user = async dialog => {
				switch (dialog) {
					case FirstLogin first:
						// FirstLogin.OK needs WPF (MessageBox.Show in its body and in Name's change handler), and so does
						// AuthBase.SpecifyPhoneNumber (WindowManager.ShowMessageBox with MessageBoxButton): their requests
						// are made here, the phone dialogs and the copies through their own screens.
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
				}
			};

			// The first start: the phone login, its confirmation by the SMS code, the copy chosen.
			await shell.Authenticate();

			Assert.False(boris.PhoneConfirmationRequired);
			Assert.Equal("+79169999999", boris.Phone);
			Assert.Equal(new[] { "[7] - <Аптека 1>", "[8] - <Аптека 2>" }, copies);
			Assert.Equal((AppId, "Аптека 1", "boris"), (env.App.Value.Id, env.App.Value.Name, env.Login.Value.Identity));
			Assert.True(shell.SyncOnStart);

			// A later start: an employee of the copy, stored by the sync. AuthEmployee.OK reports a refused password
			// through WindowManager.TryWarn (MessageBox): the server's refusal is read here.
			var anna = server.AddUser("anna", "secret", "Анна Петрова");
			Store(anna);
			using (var client = await new AuthEmployee().GetHttpClient()) {
				var refusal = await Assert.ThrowsAsync<EndUserException>(() => client.PostApi<UserAttr>("Identity/Auth", new { Identity = "anna", Value = "wrong" }, default));
				Assert.Equal("Неверное имя пользователя или пароль", refusal.Message);
			}
			user = SignsIn("secret");
			await shell.Authenticate();
			// The stored employee takes the server's answer.
			Assert.Equal("anna", env.Login.Value.Identity);
			Assert.Equal("Анна Петрова", await env.Query(s => s.Get<Login>(anna.Id).Name));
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

			user = SignsIn(password);
			await shell.Authenticate();
			Assert.Equal(password, shell.Login.GetPassword());
		}

		[Fact]
		public async Task Sync_sends_local_changes_imports_the_servers_and_a_second_sync_sends_nothing_new()
		{
			var doctor = new Doctor("Иванова И.И.");
			Catalog catalog = null;
			var serverDoctor = Guid.NewGuid();
			server.AddRow("Doctors", new { Id = serverDoctor, Name = "Сидоров С.С.", IsNew = true, Hidden = false });
			// The shell's sync at the start after an update, with the changes made before it.
			var shell = await SignIn(true, s => {
				doctor.Save(s);
				// CreateCatalog.OK: a custom catalog form and its product.
				var name = new CatalogName { Id = 1, Name = "Настойка пиона" };
				s.Save(name);
				catalog = new Catalog("Настойка пиона фл. 25мл") { Name = name, Form = "фл. 25мл" };
				s.Save(catalog);
				s.Save(new Product(catalog));
			});
			var env = shell.Env;

			Assert.Contains(server.GetTable("Doctors").Rows.Cast<System.Data.DataRow>(), x => x["Id"].ToString() == doctor.Id.ToString());
			Assert.Contains(server.GetTable("Catalogs").Rows.Cast<System.Data.DataRow>(), x => x["GuidId"].ToString() == catalog.GuidId.ToString());
			Assert.Equal("Сидоров С.С.", await env.Query(s => s.Get<Doctor>(serverDoctor).Name));
			Assert.Equal(0, Count("select count(*) from Doctors where IsNew = 1")
				+ Count("select count(*) from Catalogs where IsNew = 1") + Count("select count(*) from Products where IsNew = 1"));
			Assert.NotEqual(DateTime.MinValue, env.LocalSettings.Value.LastSync);

			// The background loop the shell started runs the next sync when a screen asks for it.
			await ((SlimScreen)shell.ActiveItem).BackgroundSyncAndWait(TimeSpan.FromSeconds(30));

			Assert.Equal(2, server.SyncRequests.Count);
			var second = server.SyncRequests[1];
			Assert.Equal(server.SyncRequests[0]["Token"], second["PrevToken"]);
			Assert.Equal(2, server.GetTable("Doctors").Rows.Count);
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
		public async Task Update_check_downloads_a_newer_program_for_the_next_start()
		{
			// No screen runs the check (UpdateCommand has no caller but GQLClient's GetAccessToken): the command runs.
			var env = (await SignIn()).Env;
			config.RootDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dratemex-update-" + Guid.NewGuid().ToString("N"))).FullName;
			UpdateResult Check()
			{
				using (var cmd = new UpdateCommand()) {
					cmd.InitSession();
					cmd.Configure(config, env.Login, null, default);
					return cmd.Execute();
				}
			}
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
				server.BinUpdate = Bin(typeof(UpdateCommand).Assembly.GetName().Version.ToString());
				Assert.NotEqual(UpdateResult.UpdatePending, Check());
				Assert.Null(BinHelper.GetPendingUpdate(config));

				server.BinUpdate = Bin("99.1.0.0");
				Assert.Equal(UpdateResult.UpdatePending, Check());
				var pending = BinHelper.GetPendingUpdate(config);
				Assert.Equal(new Version(99, 1, 0, 0), pending.Version);
				Assert.True(File.Exists(Path.Combine(pending.Dir, "Updater.exe")));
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
