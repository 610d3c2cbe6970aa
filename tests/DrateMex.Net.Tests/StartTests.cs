/*
 * Exercises client start-up and the shell against fresh test databases. It covers argument
 * parsing, logging and database creation, and the settings screen saving what the devices, the
 * marking client and the till read. It also covers a stale-data prompt that leads to an update
 * from a local server, and the shell's routing of scans, printing, export, back navigation and
 * main-menu keys. The extern alias lets the server assembly's Server type be used next to the
 * client types. Every test that builds an environment configures logging before
 * AppBootstrapper.InitDatabase.
 */
extern alias server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Caliburn.Micro;
using Dapper;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Hardware;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.Views.Login;
using DrateMex.Contract;
using Xunit;
using Server = server::DrateMex.Server.Server;
using WindowManager = DrateMex.Net.Client.Config.Caliburn.WindowManager;

namespace DrateMex.Net.Tests
{
	/// <summary>
	/// The shared Database collection keeps these tests from running alongside the other database
	/// test classes.
	/// </summary>
	[Collection("Database")]
	public class StartTests
	{
		/// <summary>
		/// Records every barcode handed to it, so a test can see which of two scanners the shell
		/// chose.
		/// </summary>
		private class Scanner : Screen, IBarcodeAware
		{
			public List<string> Scanned = new List<string>();
			public void BarcodeScanned(string barcode) => Scanned.Add(barcode);
		}

		[Fact]
		public void Start_reads_the_launcher_arguments_logs_and_opens_the_database()
		{
			// The bare word comes back as a command, --bin takes the next argument as its value,
			// and --emulate-devices is a flag.
			var config = Program.ParseArgs(new[] {"import", "--bin", "C:\\app\\bootstrapper.exe", "--emulate-devices"}, out var commands);
			Assert.Equal(("C:\\app\\bootstrapper.exe", true), (config.Bin, config.EmulateDevices));
			Assert.Equal(new[] {"import"}, commands);

			var fresh = TestDatabase.FreshConfig();
			// A database server without the program's database: the start creates it.
			using (var connection = TestDatabase.Open(null))
				connection.Execute("drop database data");
			// Only the port and root dir come from the fresh config, so the parsed Bin and
			// EmulateDevices are kept.
			config.DbPort = fresh.DbPort;
			config.RootDir = Directory.CreateDirectory(Path.Combine(fresh.RootDir, "start")).FullName;
			// Logging is set up first, so the line written here must land in DrateMex.Net.log
			// under the new root dir.
			Program.ConfigureLogging(config);
			Program.Log.Info("start test");
			var env = AppBootstrapper.InitDatabase(config);

			// InitDatabase publishes the environment as Env.Current and loads both settings rows
			// from the database it just created.
			Assert.Same(env, Env.Current);
			Assert.NotNull(env.Settings.Value);
			Assert.NotNull(env.LocalSettings.Value);
			Assert.Contains("start test", File.ReadAllText(Path.Combine(config.RootDir, "DrateMex.Net.log")));
			var shell = new ShellViewModel(env);
			Assert.NotEmpty(shell.MainMenu());
		}

		[Fact]
		public async Task Settings_keep_the_markups_the_marking_sign_in_the_devices_the_sales_address_and_the_history_depth_for_the_code_that_reads_them()
		{
			// Its Name later selects it from the screen's certificate list, and its thumbprint is
			// compared after saving.
			var certificate = TestCertificate.Get();
			var config = TestDatabase.FreshConfig();
			Program.ConfigureLogging(config);
			var shell = new ShellViewModel(AppBootstrapper.InitDatabase(config));
			var address = new Address { Name = "Ленина, 1" };
			// A local marking server with one client, whose id and secret are entered on the
			// screen; HsUrl is pointed at it and saved before the addresses load.
			using var marking = new Marking.Server.MarkingServer(18310).Start();
			marking.AddClient("pharmacy", "secret", marking.AddMember("Аптека", "7701000001"));
			shell.Env.Settings.Value.HsUrl = marking.Url.ToString();
			shell.Env.LocalSettings.Value.DebugUseTestSign = true;
			await shell.Env.Session(s => {
				s.Save(address);
				s.Update(shell.Env.Settings.Value);
			});
			await shell.LoadAddresses();

			// As the register of maximum prices opens the settings (CustomMaxProduserCostViewModel.OpenSettings); the
			// shell is not shown, so the screen is activated as an active shell activates it.
			shell.ShowSettings("VitallyImportantMarkupsTab");
			var settings = (SettingsViewModel)shell.ActiveItem;
			// Subscribed before Activate so the first reload, which ends the loading, is not
			// missed.
			var loaded = settings.DbReloadToken.FirstAsync().ToTask();
			((IActivate)settings).Activate();
			await loaded;
			Assert.Equal("VitallyImportantMarkupsTab", settings.SelectedTab);
			// Added without a type or address; after OK it comes back with the opened tab's
			// vitally important type and the only address.
			settings.Markups.Add(new MarkupConfig { Begin = 0, End = 50, Markup = 25, MaxMarkup = 30 });
			settings.CurrentCertificate = settings.Certificates.First(x => x.StartsWith(TestCertificate.Name));
			(settings.HsClientId, settings.HsClientSecret) = ("pharmacy", "secret");
			settings.StaticAddress = settings.Addresses.Single();
			settings.CheckPrintingType = CheckPrintingType.AtolKKMv10;
			settings.TerminalType = BankTerminalType.Vtb;
			// The history depth an update asks for (UpdateCommand), kept in this workstation's LocalSettings.
			Assert.Equal(3, settings.MaxHistoryDepthInMonths);
			// Changed from the default 3, so the reread at the next start can tell a stored value
			// from the default.
			settings.MaxHistoryDepthInMonths = 6;
			// The checks below read the environment's Settings, not the screen.
			await settings.OK();

			var saved = shell.Env.Settings.Value;
			var markup = Assert.Single(saved.Markups);
			Assert.Equal((MarkupType.VitallyImportant, address.Id, 25m), (markup.Type, markup.Address.Id, markup.Markup));
			Assert.Equal(certificate.Thumbprint, DigitalSignature.GetCertificate(saved.HsCert).Thumbprint);
			// The marking client signs in with the id and secret.
			new HsClient(saved, null).Validate();
			// The device factories pick implementations from the saved types: Atol v10 for the
			// check printer and VTB for the terminal.
			Assert.IsType<Atolv10>(Devices.CreateKKM(saved, shell.Env.LocalSettings.Value, config));
			Assert.IsType<VtbTerminal>(Devices.CreateTerminal(saved, shell.Env.LocalSettings.Value, config));
			Assert.True(saved.IsNew);
			Assert.Empty(shell.Items);
			// The till (Frontend.LoadTodayDiscounts) finds its sales address, at the next start too; so does the update
			// its history depth.
			Assert.Equal(("Ленина, 1", 6), (saved.StaticAddress.Name, shell.Env.LocalSettings.Value.MaxHistoryDepthInMonths));
			// A second InitDatabase on the same config rereads both settings, so they must have
			// been stored and not only held in memory.
			var next = AppBootstrapper.InitDatabase(config);
			Assert.Equal(("Ленина, 1", 6), (next.Settings.Value.StaticAddress.Name, next.LocalSettings.Value.MaxHistoryDepthInMonths));
		}

		// The user answers the shell's question yes.
		private class AnsweringShell : ShellViewModel
		{
			public string Asked;
			public AnsweringShell(Env env) : base(env) { }
			/// <summary>
			/// Records the question and answers yes, so Start goes on to the update.
			/// </summary>
			public override bool Confirm(string question) { Asked = question; return true; }
		}

		[Fact]
		public async Task Start_over_data_older_than_8_hours_asks_and_on_yes_updates_them_from_the_server()
		{
			// A local server with one user whose home app is 7 and one available address; after
			// the update that address must be the only one the shell lists.
			using var server = new Server(18479).Start();
			var user = server.AddUser("anna", "secret", "Анна Петрова", homeAppId: 7);
			server.AddRow("Addresses", new { Id = 1u, Name = "Ленина, 1", Available = true });
			var config = TestDatabase.FreshConfig();
			config.BaseUrl = server.Url;
			Program.ConfigureLogging(config);
			var env = AppBootstrapper.InitDatabase(config);
			// A copy whose data came 9 hours ago.
			var login = new Login(new UserAttr { Id = user.Id, Identity = "anna", Name = user.Name, Password = "secret" });
			// Nine hours is past the 8-hour limit the test name states, so Start must ask.
			env.LocalSettings.Value.LastUpdate = DateTime.Now.AddHours(-9);
			await env.Session(s => { s.Save(new Client.Models.App { Id = 7 }); s.Save(login); s.Update(env.LocalSettings.Value); });
			// The employee signs in, the wait dialog's task is awaited (as TaskResult.Execute), the summary is left.
			env.ResultRunner = async result => {
				if (result is TaskResult wait) {
					// Task.Start throws on a task that has already started, hence the status
					// check.
					if (wait.Task.Status == TaskStatus.Created)
						wait.Task.Start(TaskScheduler.Default);
					await wait.Task;
				}
				else if (((DialogResult)result).Model is AuthEmployee auth)
					auth.CurrentLogin.Value = login;
			};
			var shell = new AnsweringShell(env) { Manager = new WindowManager() };

			await shell.Start();
			shell.CancelDisposable.Dispose();

			Assert.Equal("Вы работаете с устаревшим набором данных. Выполнить обновление?", shell.Asked);
			Assert.Equal("Ленина, 1", Assert.Single(shell.Addresses).Name);
			// A LastUpdate within the last hour shows the update ran and stored its time.
			Assert.True(env.LocalSettings.Value.LastUpdate > DateTime.Now.AddHours(-1));
		}

		/// <summary>
		/// Counts Print calls and returns a fixed OpenResult from Export, so the test can tell that
		/// the shell used this screen.
		/// </summary>
		private class Report : SlimScreen, IPrintable
		{
			public int Printed;
			public readonly IResult Excel = new OpenResult("report.xls");
			public override PrintResult Print() { Printed++; return null; }
			public override IResult Export() => Excel;
		}

		/// <summary>
		/// Fresh database, logging and a WindowManager whose Dialogs list the scan test fills by
		/// hand.
		/// </summary>
		private static ShellViewModel Shell()
		{
			var config = TestDatabase.FreshConfig();
			Program.ConfigureLogging(config);
			return new ShellViewModel(AppBootstrapper.InitDatabase(config)) { Manager = new WindowManager() };
		}

		[Fact]
		public void Shell_hands_a_scan_to_an_open_dialog_that_takes_it_else_to_the_screen_on_top()
		{
			var shell = Shell();
			var scanner = new Scanner();
			var dialog = new Scanner();
			shell.Navigate(scanner);
			// As WindowManager.ShowDialog holds the dialog while it is open.
			shell.Manager.Dialogs.Add(dialog);
			// A plain Screen is added after the Scanner dialog, yet the scan must reach the
			// Scanner, so the shell must pick a dialog that takes barcodes rather than simply the
			// last one.
			shell.Manager.Dialogs.Add(new Screen());

			shell.HandleBarcode("4680000000012", false);
			shell.Manager.Dialogs.Clear();
			// With no dialogs the scan goes to the screen on top; once a plain Screen is on top,
			// the next scan reaches neither Scanner.
			shell.HandleBarcode("4601234567893", false);
			shell.Navigate(new Screen());
			shell.HandleBarcode("4607000000019", false);

			Assert.Equal(new[] {"4680000000012"}, dialog.Scanned);
			Assert.Equal(new[] {"4601234567893"}, scanner.Scanned);
		}

		[Fact]
		public void Shell_prints_and_exports_the_screen_on_top_where_it_may()
		{
			var shell = Shell();
			var report = new Report();
			shell.Navigate(report);

			shell.Print();
			Assert.Equal(1, report.Printed);
			// A screen that overrides Export() exports.
			Assert.Same(report.Excel, shell.Export());
			// With CanExport false, Export gives null even though the screen overrides it.
			report.CanExport.Value = false;
			Assert.Null(shell.Export());
		}

		[Fact]
		public void A_search_screen_goes_back_to_the_screen_beneath()
		{
			var shell = Shell();
			shell.ShowMain();
			// Opened on top of Main, which NavigateBackward must make active again.
			shell.ShowUnpackingLineSearch();

			((SlimScreen)shell.ActiveItem).NavigateBackward();

			Assert.IsType<Main>(shell.ActiveItem);
		}

		[Fact]
		public void Main_screen_moves_by_a_letter_and_opens_a_section_by_its_number()
		{
			var config = TestDatabase.FreshConfig();
			Program.ConfigureLogging(config);
			var shell = new ShellViewModel(AppBootstrapper.InitDatabase(config));
			shell.ShowMain();
			var main = (Main)shell.ActiveItem;

			main.EnteredKey.Value = "т";
			Assert.Equal("Товары", main.CurrentItem.Value.Name);
			main.EnteredKey.Value = "Т";
			main.EnteredKey.Value = "Т";
			Assert.Equal("Товары", main.CurrentItem.Value.Name);
			// A digit opens the section with that number: the current item changes and the shell's
			// active item becomes the goods report.
			main.EnteredKey.Value = "7";

			Assert.Equal("Товарный отчет", main.CurrentItem.Value.Name);
			Assert.IsType<GoodsReport>(shell.ActiveItem);
		}
	}
}
