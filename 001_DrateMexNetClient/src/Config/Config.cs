using System;
using System.IO;
using System.Threading;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Config
{
	/// <summary>
	/// Where the program keeps its files, which servers and database it talks to, and the locks
	/// shared by the foreground and background synchronisation.
	/// </summary>
	public class Config
	{
		public Config()
		{
			RootDir = AppDomain.CurrentDomain.BaseDirectory;
		}

		// The folder of the program; the updater leaves its files in RootDir\updated.
		public string RootDir { get; set; }

		public string TmpDir => Path.Combine(RootDir, "temp");

		// Column layouts of the grids (TableSettings), JSON.
		public string SettingsPath => Path.Combine(RootDir, "settings.json");

		public string ChecksVideoDir => Path.Combine(RootDir, "checks-video");

		// The launcher that started the program (--bin), handed to the updater.
		public string Bin { get; set; }

		// The local database is a SQLite file instead of the MySQL server (--sqlite).
		public bool IsSqlite { get; set; }

		// Unpacking of a box in the marking system is written to the exchange log.
		public bool HonestSignLogUnpackSscc { get; set; }

		// The company server: sign-in, the status answer with the other URLs, reports.
		public Uri BaseUrl { get; set; } = new Uri("http://127.0.0.1:8080/");

		public string DbHost { get; set; } = "127.0.0.1";
		public int DbPort { get; set; } = 3306;
		public string DbName { get; set; } = "data";
		public string DbUser { get; set; } = "root";
		public string DbPassword { get; set; } = "";

		// Dapper calls run inside NHibernate transactions, hence IgnoreCommandTransaction. SQLite keeps the database in
		// the file DbName.sqlite of the program folder.
		public string ConnectionString => IsSqlite ? $"Data Source={Path.Combine(RootDir, DbName + ".sqlite")}"
			: $"Database={DbName};" + ServerConnectionString;

		// The MySQL server without the database, which the start creates where it is missing.
		public string ServerConnectionString => $"Server={DbHost};Port={DbPort};User Id={DbUser};"
			+ $"Password={DbPassword};CharSet=utf8mb4;GuidFormat=Char36;AllowUserVariables=true;IgnoreCommandTransaction=true";

		// The cash desk uses the program's own register and terminal emulators instead of the devices of the settings
		// (--emulate-devices).
		public bool EmulateDevices { get; set; }

		// One synchronisation at a time, foreground or background.
		public SemaphoreSlim SyncLock { get; } = new SemaphoreSlim(1, 1);

		// Set by the background synchronisation when a requested run has ended.
		public ManualResetEventAsync BackgroundSyncComplete { get; } = new ManualResetEventAsync();
	}
}
