/*
 * Brings up a local MariaDB server for the tests and hands out connections and client settings
 * aimed at it. EnsureServer probes the port over TCP, initializes a per-port data folder on first
 * use, starts the server detached through sh, then polls until it accepts connections. FreshConfig
 * calls EnsureServer first, then recreates "data" and returns settings carrying the same Port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Dapper;
using Xunit;

namespace DrateMex.Net.Tests
{
	// Tests that touch the database run one at a time: they share the database "data".
	[CollectionDefinition("Database", DisableParallelization = true)]
	public class DatabaseCollection
	{
	}

	// Starts MariaDB on loopback with its own port and data folder where none answers there.
	public static class TestDatabase
	{
		// An empty database "data" and the client's settings pointing at it.
		public static Client.Config.Config FreshConfig()
		{
			EnsureServer();
			// Opened with no default database, because "data" is dropped and recreated on this
			// connection.
			using (var connection = Open(null))
				connection.Execute("drop database if exists data; create database data character set utf8mb4");
			return new Client.Config.Config { DbPort = Port, RootDir = Path.Combine(Path.GetTempPath(), "dratemex-root") };
		}

		// The client's own driver connection.
		public static Devart.Data.MySql.MySqlConnection Open(string database = "data")
		{
			var connection = new Devart.Data.MySql.MySqlConnection($"Server=127.0.0.1;Port={Port};User Id=root;{(database == null ? "" : "Database=" + database + ";")}GuidFormat=Char36;AllowUserVariables=true");
			connection.Open();
			return connection;
		}

		/// <summary>
		/// Falls back to 13306 when DRATEMEX_DB_PORT is unset; a non-numeric value makes int.Parse
		/// throw when the class is first used.
		/// </summary>
		public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("DRATEMEX_DB_PORT") ?? "13306");
		private static readonly object sync = new object();

		public static void EnsureServer()
		{
			lock (sync) {
				if (Answers())
					return;
				var dir = Path.Combine(Path.GetTempPath(), "dratemex-mariadb-" + Port);
				var data = Path.Combine(dir, "data");
				// The mysql system folder marks an initialized data directory, so installation
				// runs only the first time for this port.
				if (!Directory.Exists(Path.Combine(data, "mysql"))) {
					Directory.CreateDirectory(dir);
					Run("mariadb-install-db", $"--no-defaults --datadir='{data}' --user=root --auth-root-authentication-method=normal --skip-test-db");
				}
				// Run under setsid with a trailing &, so sh exits at once with 0 while the server
				// keeps running; its output goes to the log file.
				Run("sh", $"-c \"setsid mariadbd --no-defaults --datadir='{data}' --port={Port} --bind-address=127.0.0.1 --socket='{dir}/sock' --user=root --lower_case_table_names=1 > '{dir}/log' 2>&1 &\"");
				// Polls up to 300 times, 100 ms apart, which is about 30 seconds before the
				// exception below.
				for (var i = 0; i < 300 && !Answers(); i++)
					Thread.Sleep(100);
				if (!Answers())
					throw new Exception("MariaDB did not start, see " + dir + "/log");
			}
		}

		private static bool Answers()
		{
			try {
				using (var client = new TcpClient()) {
					// Any accepted TCP connection counts, whatever program is listening on the
					// port.
					client.Connect("127.0.0.1", Port);
					return true;
				}
			}
			catch (SocketException) {
				return false;
			}
		}

		private static void Run(string exe, string args)
		{
			var process = Process.Start(new ProcessStartInfo(exe, args) {UseShellExecute = false});
			process.WaitForExit();
			if (process.ExitCode != 0)
				throw new Exception($"{exe} {args} failed with {process.ExitCode}");
		}
	}
}
