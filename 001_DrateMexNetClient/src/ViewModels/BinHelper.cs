using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using Common.NHibernate;
using Common.Tools;
using Common.Tools.Helpers;
using Ionic.Zip;
using log4net;
using Microsoft.Win32;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// Finds, downloads and launches program updates kept in the "updated" folder under the root
	/// directory.
	/// </summary>
	public class BinHelper
	{
		private static ILog Log = LogManager.GetLogger(typeof(BinHelper));

		/// <summary>
		/// Updating is allowed only while no Inventory2Doc has status Opened; with no such
		/// documents at all, the result is true.
		/// </summary>
		public static bool IsUpdateEnabled(IStatelessSession db)
		{
			return !db.Query<Inventory2Doc>().Where(x => x.Status == DocStatus.Opened).Any();
		}

		public static void Start(string dir, Config.Config config)
		{
			var updaterPath = Path.Combine(dir, "Updater.exe");
			var parameters = "import";
			if (config.IsSqlite)
				parameters += " --sqlite";
			if (config.EmulateDevices)
				parameters += " --emulate-devices";
			// The updater gets this process id, the quoted Bin path, then "import" plus flags. For
			// example, with both options on, the arguments are: 1234 "bin" import --sqlite
			// --emulate-devices.
			ProcessHelper.StartProcess(updaterPath, $"{Process.GetCurrentProcess().Id} \"{config.Bin}\" {parameters}");
		}

		public static bool StartBackground(WindowManager manager, Config.Config config)
		{
			var meta = GetPendingUpdate(config);
			if (meta == null)
				return false;
			var result = true;
			var message = "Получена обновление версии программы DrateMex.Net. Рекомендуем Вам произвести обновление. Это займет какое-то время";
			// While CountUp is 0 to 3 the user gets a polite question, at 4 a warning, and from 5
			// on no question is asked, so the update starts without consent. Each refusal raises
			// the count in meta.txt through Up, so it survives restarts.
			if (meta.CountUp > 3) {
				message = "Вам НЕОБХОДИМО обновить программу DrateMex.Net. В следующий раз Вы уже НЕ сможете отказаться от обновления и оно произойдет в автоматическом режиме";
			}
			if (meta.CountUp > 4) {
				message = null;
			}
			if (!String.IsNullOrEmpty(message)) {
				result = manager.Question(message, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
				if (!result)
					meta.Up();
			}
			if (!result)
				return false;
			Start(meta.Dir, config);
			Log.Info($"Запущена установка обновления {meta.Version}");
			return true;
		}

		public static UpdateMeta GetPendingUpdate(Config.Config config)
		{
			var updateDir = Path.Combine(config.RootDir, "updated");
			if (!Directory.Exists(updateDir))
				return null;
			var verFile = Path.Combine(updateDir, "version.txt");
			// A folder without all three files is treated as broken and deleted, so the next call
			// returns null immediately.
			var result = File.Exists(Path.Combine(updateDir, "Updater.exe"))
				&& File.Exists(Path.Combine(updateDir, "meta.txt")) 
				&& File.Exists(verFile);
			if (!result) {
				Log.Warn("Обнаружен поврежденное обновление, очищаю");
				FileHelper.DeleteDir(updateDir, true);
				return null;
			}
			var version = File.ReadAllText(verFile).Trim();
			var parsedVersion = new Version();
			// The folder is kept only if version.txt parses and is strictly newer than the running
			// assembly. An equal or older version is deleted the same way as a broken folder.
			result = Version.TryParse(version, out parsedVersion) && typeof(ShellViewModel).Assembly.GetName().Version < parsedVersion;
			if (!result) {
				Log.Warn("Обнаружен поврежденное обновление, очищаю");
				FileHelper.DeleteDir(updateDir, true);
				return null;
			}
			var meta = new UpdateMeta(parsedVersion, updateDir);
			var countUpPath = Path.Combine(updateDir, "meta.txt");
			// If the text converts to no value, CountUp stays 0.
			if (File.Exists(countUpPath))
				meta.CountUp = NullableConvert.ToInt32(File.ReadAllText(countUpPath).Trim()).GetValueOrDefault();
			return meta;
		}

		public static async Task DownloadUpdate(FileCleaner cleaner, HttpResponseMessage response, string target)
		{
			var tmpFile = cleaner.RandomFile();
			using (var stream = File.Open(tmpFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None)) {
				await response.Content.CopyToAsync(stream);
				// CopyToAsync leaves the position at the end, so the stream is rewound before the
				// zip reader uses it.
				stream.Position = 0;
				await Task.Run(() => {

					//помещаем во временную директорию для надежности
					var tmpTarget = cleaner.RandomDir();
					using(var zip = ZipFile.Read(stream)) {
						// All entries are checked before ExtractAll, so nothing is written if any
						// entry fails.
						CheckEntries(zip, tmpTarget);
						zip.ExtractAll(tmpTarget, ExtractExistingFileAction.OverwriteSilently);
					}
					// The old target is removed only after extraction succeeded, so a bad archive
					// leaves it in place.
					FileHelper.DeleteDir(target, true);
					Directory.Move(tmpTarget, target);
					//если получилось ставим признак, что нужно запустить
					File.WriteAllText(Path.Combine(target, "meta.txt"), "0");
				});
			}
		}

		private static void CheckEntries(ZipFile zip, string dir)
		{
			// The trailing separator stops a sibling such as "dir2" passing as inside "dir". For
			// example, root "C:\t\x\" with entry "..\y" resolves to "C:\t\y" and throws.
			var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
				+ Path.DirectorySeparatorChar;
			foreach (var entry in zip.Entries) {
				var path = Path.GetFullPath(Path.Combine(root, entry.FileName));
				if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
					throw new InvalidDataException($"Недопустимый путь в архиве обновления: {entry.FileName}");
			}
		}

		public class UpdateMeta
		{
			public UpdateMeta(Version version, string dir)
			{
				Version = version;
				Dir = dir;
			}

			public Version Version;
			public int CountUp;
			public string Dir;

			public void Delete()
			{
				FileHelper.DeleteDir(Dir, true);
			}

			/// <summary>
			/// The new count is written straight to meta.txt so GetPendingUpdate reads it back.
			/// </summary>
			public void Up()
			{
				CountUp = CountUp + 1;
				File.WriteAllText(Path.Combine(Dir, "meta.txt"), CountUp.ToString());
			}
		}
	}
}
