/*
 * Appends UTF-8 text to a log file, writing any pending section heading once before the next
 * entry. LogResponse buffers a response body in memory so that it is both logged and returned, and
 * DeleteOldLogs keeps only a directory's newest files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using log4net;

namespace DrateMex.Net.Client.Models.HonestSign
{
	public class HsLogger : IDisposable
	{
		private static ILog log = LogManager.GetLogger(typeof(HsLogger));
		private StreamWriter writer;

		public HsLogger(FileInfo file)
		{
			File = file;
			writer = new StreamWriter(file.FullName, true, Encoding.UTF8);
		}

		public FileInfo File { get; }

		public string SectionName { get; set; }

		public void Dispose()
		{
			writer?.Dispose();
			writer = null;
		}

		public async Task WriteLine(TextReader response)
		{
			await WriteSectioName();
			await writer.WriteLineAsync(await response.ReadToEndAsync());
		}

		public async Task WriteLine(string line)
		{
			await WriteSectioName();
			await writer.WriteLineAsync(line);
		}

		private async Task WriteSectioName()
		{
			if (SectionName != null) {
				await writer.WriteLineAsync(SectionName);
				// Cleared so the heading is written only once, before the next entry.
				SectionName = null;
			}
		}

		public async Task<Stream> LogResponse(HttpResponseMessage response)
		{
			await WriteSectioName();
			var memoryStream = new MemoryStream();
			await response.Content.CopyToAsync(memoryStream);
			memoryStream.Position = 0;
			await WriteLine(new StreamReader(memoryStream, Encoding.UTF8));
			// Logging read the stream to its end, so rewinding lets the caller read the whole
			// body.
			memoryStream.Position = 0;
			return memoryStream;
		}

		public static void DeleteOldLogs(string dir, int limit)
		{
			var di = new DirectoryInfo(dir);
			if (!di.Exists)
				return;
			// Sorted newest first, so 12 files with a limit of 10 leaves the 2 oldest to be
			// deleted.
			var skip = di.GetFiles()
				.OrderByDescending(x => x.LastWriteTime)
				.Skip(limit);

			foreach (var file in skip) {
				try {
					file.Delete();
				}
				catch (Exception e) {
					log.Warn("Не удалось выполнить очистку файла " + file.FullName, e);
				}
			}
		}
	}
}
