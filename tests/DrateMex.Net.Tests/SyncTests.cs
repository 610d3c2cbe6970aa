extern alias server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using DrateMex.Contract;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Log;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Ionic.Zip;
using Xunit;
using App = DrateMex.Net.Client.Models.App;
using CatalogName = DrateMex.Net.Client.ViewModels.Inventory.CatalogName;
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

		public SyncTests()
		{
			config.BaseUrl = server.Url;
		}

		public void Dispose() => server.Dispose();

		// The client of SlimScreen.GetHttpClient: the base address, the user's credentials when known, App-Id.
		private HttpClient Client(Login login = null, uint? appId = null)
		{
			var handler = new HttpClientHandler();
			if (login != null) {
				handler.PreAuthenticate = true;
				handler.Credentials = new System.Net.NetworkCredential(login.Identity, login.Password);
			}
			var client = HttpClientFactory.Create(handler);
			client.BaseAddress = config.BaseUrl;
			if (appId != null)
				client.DefaultRequestHeaders.Add("App-Id", appId.ToString());
			return client;
		}

		// A signed-in employee of a stock-keeping copy serving one address, as the shell leaves them.
		private Env SignedIn()
		{
			var env = AppBootstrapper.InitDatabase(config);
			var user = server.AddUser("anna", "secret", "Анна Петрова", homeAppId: AppId);
			var login = new Login(new UserAttr { Id = user.Id, Identity = "anna", Name = user.Name, Password = "secret" });
			var app = new App { Id = AppId, Name = "Аптека 1", IsStockEnabled = true };
			env.Session(s => {
				s.Save(app);
				s.Save(new Address { Id = 1, Name = "Ленина, 1", Available = true });
				s.Save(login);
			}).Wait();
			login.ActiveApp = app;
			env.App.Value = app;
			env.Login.Value = login;
			return env;
		}

		// The foreground sync of the shell and SlimScreen.Sync: the command's task as TaskResult starts it.
		private Task Sync()
		{
			var task = new SyncCommand().ToTask(config);
			task.Start(TaskScheduler.Default);
			return task;
		}

		private static int Count(string sql)
		{
			using (var connection = TestDatabase.Open())
				return connection.ExecuteScalar<int>(sql);
		}

		[Fact]
		public async Task Employee_signs_in_and_first_login_confirms_the_phone_by_sms_code()
		{
			server.AddUser("anna", "secret", "Анна Петрова");
			var boris = server.AddUser("boris", "pass1", phone: "+79160000001", phoneConfirmationRequired: true, homeAppId: AppId);
			server.AddApp("boris", AppId, "Аптека 1");

			using (var client = Client()) {
				// AuthEmployee.OK: {Identity, Value}; a refusal reaches the user as the server's text.
				var refusal = await Assert.ThrowsAsync<EndUserException>(() => client.PostApi<UserAttr>("Identity/Auth", new { Identity = "anna", Value = "wrong" }, default));
				Assert.Equal("Неверное имя пользователя или пароль", refusal.Message);
				var anna = await client.PostApi<UserAttr>("Identity/Auth", new { Identity = "anna", Value = "secret" }, default);
				Assert.Equal("Анна Петрова", new Login(anna).Name);

				// FirstLogin.OK by phone number, then the phone dialogs of AuthBase.SpecifyPhoneNumber.
				var attrs = await client.PostApi<UserAttr>("Identity/Auth", new { Name = "+79160000001", Password = "pass1" }, default);
				Assert.True(attrs.PhoneConfirmationRequired);
				await client.PostApi("Identity/SendSmsCode", new { LoginId = attrs.Id, Name = "+79169999999" }, default);
				var code = server.SmsCodes["+79169999999"];
				var confirmed = await client.PostApi<UserAttr>("Identity/ConfirmPhoneNumber",
					new { LoginId = attrs.Id, Name = "+79169999999", Number = "+79169999999", Code = code }, default);
				Assert.False(confirmed.PhoneConfirmationRequired);
				Assert.Equal("+79169999999", boris.Phone);
			}

			// FirstLogin.GetAppCopies: no login stored yet, Basic from the identity and the typed password.
			var login = new Login(new UserAttr { Identity = "boris", Password = "pass1" });
			using (var client = Client(login, AppId)) {
				var copies = await client.PostApi<List<AppItem>>("User/SearchAppIds", string.Empty, default);
				Assert.Equal(new[] { "[7] - <Аптека 1>" }, copies.Select(x => x.DisplayName));
			}
		}

		[Fact]
		public async Task Password_reset_by_sms_code_gives_a_password_that_signs_in()
		{
			server.AddUser("anna", "secret");
			using (var client = Client()) {
				// AuthEmployee.Reset / Reset.OK, then ConfirmReset.OkAction.
				await client.PostApi("Identity/Reset", "anna", default);
				await Assert.ThrowsAsync<EndUserException>(() => client.PostApi<UserAttr>("Identity/Confirm", new { Name = "anna", Code = "000000" }, default));
				var attrs = await client.PostApi<UserAttr>("Identity/Confirm", new { Name = "anna", Code = server.SmsCodes["anna"] }, default);

				var login = new Login(attrs);
				Assert.NotEqual("secret", login.GetPassword());
				await client.PostApi<UserAttr>("Identity/Auth", new { Identity = "anna", Value = login.GetPassword() }, default);
			}
		}

		[Fact]
		public async Task Sync_sends_local_changes_imports_the_servers_and_a_second_sync_sends_nothing_new()
		{
			var env = SignedIn();
			var doctor = new Doctor("Иванова И.И.");
			Catalog catalog = null;
			await env.Session(s => {
				doctor.Save(s);
				// CreateCatalog.OK: a custom catalog form and its product.
				var name = new CatalogName { Id = 1, Name = "Настойка пиона" };
				s.Save(name);
				catalog = new Catalog("Настойка пиона фл. 25мл") { Name = name, Form = "фл. 25мл" };
				s.Save(catalog);
				s.Save(new Product(catalog));
			});
			var serverDoctor = Guid.NewGuid();
			server.AddRow("Doctors", new { Id = serverDoctor, Name = "Сидоров С.С.", IsNew = true, Hidden = false });

			await Sync();

			Assert.Contains(server.GetTable("Doctors").Rows.Cast<System.Data.DataRow>(), x => x["Id"].ToString() == doctor.Id.ToString());
			Assert.Contains(server.GetTable("Catalogs").Rows.Cast<System.Data.DataRow>(), x => x["GuidId"].ToString() == catalog.GuidId.ToString());
			Assert.Equal("Сидоров С.С.", await env.Query(s => s.Get<Doctor>(serverDoctor).Name));
			Assert.Equal(0, Count("select count(*) from Doctors where IsNew = 1")
				+ Count("select count(*) from Catalogs where IsNew = 1") + Count("select count(*) from Products where IsNew = 1"));
			var settings = await env.Query(s => s.Query<LocalSettings>().First());
			Assert.NotEqual(DateTime.MinValue, settings.LastSync);

			// The background loop (SlimScreen.BackgroundSyncAndWait) runs the next sync; it skips a client never synced,
			// by the settings the shell holds.
			env.LocalSettings.Value = settings;
			using (var stop = new CancellationTokenSource()) {
				var loop = SyncCommand.Start(config, env.Login, env.App, env.LocalSettings, null, stop.Token, env.NeedBackgroundSync);
				config.BackgroundSyncComplete.Reset();
				env.NeedBackgroundSync.Set();
				Assert.True(await config.BackgroundSyncComplete.WaitAsync(TimeSpan.FromSeconds(30), default));
				stop.Cancel();
			}

			Assert.Equal(2, server.SyncRequests.Count);
			var second = server.SyncRequests[1];
			Assert.Equal(server.SyncRequests[0]["Token"], second["PrevToken"]);
			Assert.Equal(2, server.GetTable("Doctors").Rows.Count);
		}

		[Fact]
		public async Task Server_error_during_sync_is_reported_and_the_next_sync_sends_the_changes()
		{
			var env = SignedIn();
			var doctor = new Doctor("Иванова И.И.");
			await env.Session(s => doctor.Save(s));
			server.FailStocks = 1;

			var error = await Assert.ThrowsAsync<ServerException>(Sync);

			Assert.Equal("Сбой сервера при синхронизации", error.Message);
			Assert.Null(server.GetTable("Doctors"));
			Assert.Equal(1, Count("select count(*) from Doctors where IsNew = 1"));

			await Sync();

			Assert.Equal(doctor.Id.ToString(), server.GetTable("Doctors").Rows[0]["Id"].ToString());
			Assert.Equal(0, Count("select count(*) from Doctors where IsNew = 1"));
		}

		[Fact]
		public void Update_check_downloads_a_newer_program_for_the_next_start()
		{
			var env = SignedIn();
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
			var env = SignedIn();
			var login = env.Login.Value;
			var address = await env.Query(s => s.Get<Address>(1u));
			await env.Session(s => {
				s.Save(new ClientDocumentLog(new WriteoffDoc(address, env.App.Value, login) { NumberDoc = "17" }, DocumentLogAction.Post, login));
				s.Save(new ClientDocumentLog(new ReturnDoc(address, env.App.Value, login) { NumberDoc = "18" }, DocumentLogAction.Post, login));
			});

			await Sync();

			Assert.Equal(0, Count("select count(*) from document_logs"));
			// ActionLog.GetFilter with the cashier and the write-off type ticked and the number searched.
			var parameters = new Dictionary<string, object> {
				{ "begin", DateTime.Today.AddDays(-7) }, { "end", DateTime.Today.AddDays(1) },
				{ "selectedCashiers", new[] { login.Id } }, { "selectedDocTypes", new[] { (int)LogDocType.WriteoffDoc } },
				{ "searchDocNum", "17" },
			};
			var request = new ReportRequest("where ol.Login_Id in @selectedCashiers and ol.type_doc in @selectedDocTypes and ol.document_number like @searchDocNum", parameters);
			using (var client = Client(login, AppId)) {
				var items = await client.PostApi<List<ActionLogItem>>("OperationReport/Search", request, default);
				var item = Assert.Single(items);
				Assert.Equal(("17", "Анна Петрова", DocumentLogAction.Post), (item.DocumentNumber, item.LoginName, item.Action));
			}
		}
	}
}
