using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Caliburn.Micro;
using DrateMex.Net.Client;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Inventory;
using Xunit;
using WindowManager = DrateMex.Net.Client.Config.Caliburn.WindowManager;

namespace DrateMex.Net.Tests
{
	// The window manager of the program with the user's answers replaced: every message is kept.
	public class TestWindowManager : WindowManager
	{
		public List<string> Messages = new List<string>();

		public override MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
		{
			Messages.Add(text);
			return MessageBoxResult.OK;
		}
	}

	[Collection("Database")]
	public class StartTests
	{
		private class Scanner : Screen, IBarcodeAware
		{
			public List<string> Scanned = new List<string>();
			public void BarcodeScanned(string barcode) => Scanned.Add(barcode);
		}

		[Fact]
		public void Start_reads_the_launcher_arguments_logs_and_opens_the_database()
		{
			var config = Program.ParseArgs(new[] {"import", "--bin", "C:\\app\\bootstrapper.exe"}, out var commands);
			Assert.Equal("C:\\app\\bootstrapper.exe", config.Bin);
			Assert.Equal(new[] {"import"}, commands);

			var fresh = TestDatabase.FreshConfig();
			config.DbPort = fresh.DbPort;
			config.RootDir = Directory.CreateDirectory(Path.Combine(fresh.RootDir, "start")).FullName;
			Program.ConfigureLogging(config);
			Program.Log.Info("start test");
			var env = AppBootstrapper.InitDatabase(config);

			Assert.Same(env, Env.Current);
			Assert.NotNull(env.Settings.Value);
			Assert.NotNull(env.LocalSettings.Value);
			Assert.Contains("start test", File.ReadAllText(Path.Combine(config.RootDir, "DrateMex.Net.log")));
			var shell = new ShellViewModel(env) { Manager = new TestWindowManager() };
			Assert.NotEmpty(shell.MainMenu());
		}

		[Fact]
		public void Main_screen_opens_a_section_by_its_number_and_moves_by_letter()
		{
			var env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
			var shell = new ShellViewModel(env) { Manager = new TestWindowManager() };
			var main = new Main { Shell = shell };
			shell.NavigateRoot(main);
			var sections = main.Items.Value;

			main.EnteredKey.Value = sections[2].Name.Substring(0, 1);
			Assert.Same(sections[2], main.CurrentItem.Value);

			main.EnteredKey.Value = "3";
			Assert.IsType<ShippingDocs>(shell.ActiveItem);
		}

		[Fact]
		public void Shell_hands_a_scan_to_the_screen_on_top_or_warns()
		{
			var env = AppBootstrapper.InitDatabase(TestDatabase.FreshConfig());
			var manager = new TestWindowManager();
			var shell = new ShellViewModel(env) { Manager = manager };
			var scanner = new Scanner();
			shell.Navigate(scanner);

			shell.HandleBarcode("4601234567893", false);
			shell.Navigate(new Main { Shell = shell });
			shell.HandleBarcode("4601234567893", true);

			Assert.Equal(new[] {"4601234567893"}, scanner.Scanned);
			Assert.Equal(new[] {"Текущая форма не принимает штрихкоды"}, manager.Messages);
		}
	}
}
