using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace Common.Tools
{
	/// <summary>
	/// Hands out temporary files and folders under one directory and deletes them all on Dispose.
	/// </summary>
	public class FileCleaner : IDisposable
	{
		private static ILog log = LogManager.GetLogger(typeof(FileCleaner));

		private readonly List<string> files = new List<string>();
		private readonly List<string> dirs = new List<string>();

		public FileCleaner(string root = null)
		{
			Root = root ?? Path.GetTempPath();
		}

		public string Root { get; }

		// A path for a new file; nothing is created there.
		public string RandomFile()
		{
			Directory.CreateDirectory(Root);
			var file = Path.Combine(Root, Path.GetRandomFileName());
			files.Add(file);
			return file;
		}

		// An empty file that exists, ready for FileMode.Open.
		public string TmpFile()
		{
			var file = RandomFile();
			File.WriteAllBytes(file, new byte[0]);
			return file;
		}

		// An empty directory that exists.
		public string RandomDir()
		{
			Directory.CreateDirectory(Root);
			var dir = Path.Combine(Root, Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			dirs.Add(dir);
			return dir;
		}

		// A file still open elsewhere stays; the failure is logged.
		public void Dispose()
		{
			foreach (var file in files) {
				try {
					if (File.Exists(file))
						File.Delete(file);
				}
				catch (Exception e) {
					log.Warn($"Не удалось удалить временный файл {file}", e);
				}
			}
			files.Clear();
			foreach (var dir in dirs) {
				try {
					FileHelper.DeleteDir(dir, true);
				}
				catch (Exception e) {
					log.Warn($"Не удалось удалить временную директорию {dir}", e);
				}
			}
			dirs.Clear();
		}
	}
}
