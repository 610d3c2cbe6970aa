// Stand-in for the company server: the sync exchange (POST long/Stocks), the updates (long/Update/Bin,
// long/Update/Data) and the till videos (POST CheckVideos). Tables are kept as DataTables keyed by Id, each row
// with the change number and the exchange (Request-Token) that last changed it.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DrateMex.Contract;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DrateMex.Server
{
	public partial class Server
	{
		private readonly Dictionary<string, StoredTable> tables = new Dictionary<string, StoredTable>(StringComparer.OrdinalIgnoreCase);
		// Exchange token -> the change number when its answer was made.
		private readonly Dictionary<Guid, long> exchanges = new Dictionary<Guid, long>();
		private long changes;

		// The "meta" entries received, in order (replays included).
		public List<JObject> SyncRequests { get; } = new List<JObject>();
		public List<JObject> SyncOperations { get; } = new List<JObject>();
		// Stocks by Id as uploaded ("stocks"), with the stock logs applied to them.
		public Dictionary<Guid, JObject> Stocks { get; } = new Dictionary<Guid, JObject>();
		public List<JObject> StockActions { get; } = new List<JObject>();
		public List<JObject> StockLogs { get; } = new List<JObject>();
		public List<JObject> OperationLogs { get; } = new List<JObject>();
		public List<JObject> CheckVideos { get; } = new List<JObject>();
		public Dictionary<string, byte[]> CheckVideoFiles { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		// The next that many sync uploads are answered 500 (the client's ServerException path).
		public int FailStocks { get; set; }
		// A program update: a zip with Updater.exe and version.txt, given out while its version is newer than the
		// client's.
		public byte[] BinUpdate { get; set; }

		// A copy of the rows held in a table, or null.
		public DataTable GetTable(string name)
		{
			lock (sync)
				return tables.TryGetValue(name, out var table) ? table.Data.Copy() : null;
		}

		// A row changed on the server itself: every client gets it with its next exchange (an anonymous object or a
		// dictionary of column values; a column "Id" is the key).
		public void AddRow(string table, object row)
		{
			var data = Table(table, new[] { row });
			lock (sync)
				Store(table + ".txt", data, Guid.Empty);
		}

		// The table files of a folder, in the form of a sync upload ("<table>.txt", a DataTable written with its schema),
		// as rows changed on the server itself: every copy gets them with its full data.
		public void AddTables(string folder)
		{
			foreach (var file in Directory.GetFiles(folder, "*.txt")) {
				var data = new DataTable();
				data.ReadXml(file);
				lock (sync)
					Store(Path.GetFileName(file), data, Guid.Empty);
			}
		}

		// A table of rows given as anonymous objects or dictionaries of column values; the first row gives the columns.
		private static DataTable Table(string name, IEnumerable<object> rows)
		{
			var data = new DataTable(name);
			foreach (var row in rows) {
				var values = row as IDictionary<string, object>
					?? row.GetType().GetProperties().ToDictionary(x => x.Name, x => x.GetValue(row));
				if (data.Columns.Count == 0)
					foreach (var pair in values)
						data.Columns.Add(pair.Key, Nullable.GetUnderlyingType(pair.Value?.GetType() ?? typeof(string)) ?? pair.Value?.GetType() ?? typeof(string));
				data.Rows.Add(values.Values.Select(x => x ?? DBNull.Value).ToArray());
			}
			return data;
		}

		// The copy of the program itself (its App row, stock-keeping) and its employees with their rights, as the full
		// data of the copy carries them.
		private DataTable[] Copy(uint appId)
		{
			var users = Users.Where(x => x.HomeAppId == appId || x.Apps.ContainsKey(appId)).ToList();
			var permissions = Users.SelectMany(x => x.Permissions).Distinct().ToList();
			return new[] {
				Table("Apps", new[] { new { Id = appId, Name = users.Select(x => x.Apps.TryGetValue(appId, out var name) ? name : null).FirstOrDefault(x => x != null), IsStockEnabled = true } }),
				Table("Logins", users.Select(x => new { x.Id, x.Identity, x.Name, x.Disabled, x.PhoneConfirmationRequired })),
				Table("Permissions", permissions.Select(x => new { Id = (uint)permissions.IndexOf(x) + 1, Name = x })),
				Table("LoginPermissions", users.SelectMany(x => x.Permissions.Select(p => new { LoginId = x.Id, PermissionId = (uint)permissions.IndexOf(p) + 1 }))),
			};
		}

		private Answer Exchange(string requestToken, byte[] body)
		{
			var files = Unzip(body);
			if (!files.TryGetValue("meta", out var metaBytes))
				throw new HttpError(400, "Нет meta");
			var meta = JObject.Parse(Utf8(metaBytes));
			var request = meta.ToObject<StockSyncRequest>();
			if (requestToken != null && Guid.Parse(requestToken) != request.Token)
				throw new HttpError(400, "Request-Token не совпадает с meta");
			SyncRequests.Add(meta);
			if (FailStocks > 0) {
				FailStocks = Math.Max(0, FailStocks - 1);
				throw new HttpError(500, "Сбой сервера при синхронизации");
			}

			// A replayed upload (same token) is not applied twice.
			if (!exchanges.ContainsKey(request.Token)) {
				foreach (var file in files.Where(x => x.Key.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))) {
					var table = new DataTable();
					table.ReadXml(new MemoryStream(file.Value));
					var kept = Kept(file.Key, table);
					if (kept != null)
						Store(file.Key, kept, request.Token);
				}
				JArray Entry(string name) => files.TryGetValue(name, out var json) ? JArray.Parse(Utf8(json)) : new JArray();
				foreach (JObject stock in Entry("stocks"))
					Stocks[(Guid)stock["Id"]] = stock;
				AddNew(StockActions, Entry("stock-actions"));
				foreach (var log in AddNew(StockLogs, Entry("stock-logs")))
					ApplyStockLog(log);
				AddNew(OperationLogs, Entry("operation-logs"));
				if (tables.TryGetValue("WaybillLines", out var lines))
					foreach (var id in Entry("hidden-waybilllines"))
						lines.Set(id.ToString(), "Hidden", true, ++changes, request.Token);
				SyncOperations.AddRange((request.SyncOperations ?? new SyncOperation[0]).Select(JObject.FromObject));
				exchanges[request.Token] = changes;
			}

			// From the exchange the client last imported, or from its timestamp when it names none.
			Func<StoredRow, bool> since = request.PrevToken != null && exchanges.TryGetValue(request.PrevToken.Value, out var from)
				? (x => x.Change > from)
				: (Func<StoredRow, bool>)(x => x.Time > request.ServerLastSync);
			var addresses = new HashSet<string>((request.AddressIds ?? new uint[0]).Select(x => x.ToString()));
			return Download(x => x.Token != request.Token && since(x), addresses);
		}

		// What a sync uploads, in the shape the full data give back: the copy's import takes only its own tables with
		// their own columns. A dirty flag (IsNew, is_new) is the copy's local state, not data (the addresses of a gift
		// card group carry the group's); the catalogue goes up in shapes of its own, CatalogForms (its forms by GuidId)
		// and Catalogs with the Name of its CatalogNames row joined. Null: nothing of the file is kept.
		private static DataTable Kept(string fileName, DataTable table)
		{
			var name = Norm(Path.GetFileNameWithoutExtension(fileName).TrimEnd('_'));
			if (name == "catalogforms")
				return null;
			foreach (var column in table.Columns.Cast<DataColumn>().ToList())
				if (Norm(column.ColumnName) == "isnew" || name == "catalogs" && Norm(column.ColumnName) == "name")
					table.Columns.Remove(column);
			return table;
		}

		// Stocks/Search: the lots held (as the copies sent them) whose product has every word of the term.
		private List<OnlineStock> SearchStocks(string term)
		{
			var words = (term ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			return Stocks.Values
				.Where(x => (decimal?)x["Quantity"] > 0
					&& words.All(w => ((string)x["Product"] ?? "").IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0))
				.Select(x => new OnlineStock {
					Address = (string)x.SelectToken("Address.Name"), Product = (string)x["Product"],
					Quantity = (decimal)x["Quantity"], RetailCost = (decimal?)x["RetailCost"] ?? 0,
				})
				.ToList();
		}

		private static IEnumerable<JObject> AddNew(List<JObject> list, JArray rows)
		{
			var added = rows.OfType<JObject>().Where(x => list.All(y => !JToken.DeepEquals(y["Id"], x["Id"]))).ToList();
			list.AddRange(added);
			return added;
		}

		// A stock log replaces one field of the stock, or adds to it (Increment).
		private void ApplyStockLog(JObject log)
		{
			if (!Stocks.TryGetValue((Guid)log["StockId"], out var stock))
				return;
			var property = (string)log["Property"];
			var value = (string)log["Value"];
			if ((bool?)log["Increment"] == true)
				stock[property] = ((decimal?)stock[property] ?? 0m) + Decimal.Parse(value, CultureInfo.InvariantCulture);
			else
				stock[property] = value;
		}

		private void Store(string fileName, DataTable data, Guid token)
		{
			var name = Path.GetFileNameWithoutExtension(fileName).TrimEnd('_');
			if (!tables.TryGetValue(name, out var table))
				tables[name] = table = new StoredTable(name, fileName);
			foreach (DataRow row in data.Rows)
				table.Upsert(row, ++changes, token);
		}

		// The rows passing the filter and the tables given, one table file each in the import format of the client, and
		// server-timestamp (alone when nothing is new).
		private Answer Download(Func<StoredRow, bool> filter, HashSet<string> addresses, params DataTable[] more)
		{
			var time = DateTime.Now;
			using (var zip = new ZipFile()) {
				foreach (var table in tables.Values) {
					var address = table.Data.Columns.Cast<DataColumn>().FirstOrDefault(x => Norm(x.ColumnName) == "addressid");
					var rows = table.Rows.Values.Where(filter)
						.Where(x => addresses == null || address == null || x.Row.IsNull(address) || addresses.Contains(x.Row[address].ToString()))
						.ToList();
					if (rows.Count == 0)
						continue;
					var answer = table.Data.Clone();
					foreach (var row in rows)
						answer.ImportRow(row.Row);
					zip.AddEntry(table.FileName, Xml(answer));
				}
				foreach (var table in more.Where(x => x.Rows.Count > 0))
					zip.AddEntry(table.TableName + ".txt", Xml(table));
				zip.AddEntry("server-timestamp", time.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture), new UTF8Encoding(false));
				var result = new MemoryStream();
				zip.Save(result);
				return Answer.Zip(result.ToArray());
			}
		}

		private Answer UpdateBin(JObject request)
		{
			if (BinUpdate == null)
				return Answer.NoContent;
			var version = Utf8(Unzip(BinUpdate).FirstOrDefault(x => x.Key.Equals("version.txt", StringComparison.OrdinalIgnoreCase)).Value ?? new byte[0]).Trim();
			if (Version.TryParse(version, out var offered) && Version.TryParse((string)request["Version"], out var current) && offered <= current)
				return Answer.NoContent;
			return Answer.Zip(BinUpdate);
		}

		private static byte[] Xml(DataTable table)
		{
			var stream = new MemoryStream();
			table.WriteXml(stream, XmlWriteMode.WriteSchema);
			return stream.ToArray();
		}

		// multipart/form-data: a zip with "check-videos" (named VideoInfos) and the video files by name.
		private Answer CheckVideo(string contentType, byte[] body)
		{
			var boundary = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?").Groups[1].Value;
			if (boundary == "")
				throw new HttpError(400, "Ожидался multipart/form-data");
			var text = Encoding.GetEncoding(28591).GetString(body);
			var parts = text.Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1);
			foreach (var part in parts) {
				var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
				if (split < 0)
					continue;
				var headers = part.Substring(0, split);
				var content = Encoding.GetEncoding(28591).GetBytes(part.Substring(split + 4, part.Length - split - 4 - 2));
				var fileName = Regex.Match(headers, "filename=(\"([^\"]*)\"|[^;\r\n]*)").Groups;
				var name = fileName[2].Success ? fileName[2].Value : fileName[1].Value.Trim();
				if (name == "VideoInfos") {
					var entry = Unzip(content)["check-videos"];
					CheckVideos.AddRange(JArray.Parse(Utf8(entry)).OfType<JObject>());
				}
				else if (name != "")
					CheckVideoFiles[name] = content;
			}
			return Answer.NoContent;
		}

		private static Dictionary<string, byte[]> Unzip(byte[] body)
		{
			var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
			if (!ZipFile.IsZipFile(new MemoryStream(body), false))
				throw new HttpError(400, "Ожидался zip-архив");
			using (var zip = ZipFile.Read(new MemoryStream(body)))
				foreach (var entry in zip.Entries.Where(x => !x.IsDirectory)) {
					var stream = new MemoryStream();
					entry.Extract(stream);
					result[entry.FileName] = stream.ToArray();
				}
			return result;
		}

		// The zip entries of the client are UTF-8 with a byte order mark.
		private static string Utf8(byte[] bytes) => Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');

		// Names compared without case and underscores: Login_Id = LoginId, type_doc = TypeDoc.
		internal static string Norm(string name) => name.Replace("_", "").ToLowerInvariant();
	}

	internal class StoredRow
	{
		public DataRow Row;
		public long Change;
		public DateTime Time;
		public Guid Token;

		public void Touch(long change, Guid token) => (Change, Time, Token) = (change, DateTime.Now, token);
	}

	internal class StoredTable
	{
		public StoredTable(string name, string fileName)
		{
			Data = new DataTable(name);
			FileName = fileName;
		}

		public DataTable Data { get; }
		public string FileName { get; }
		public Dictionary<string, StoredRow> Rows { get; } = new Dictionary<string, StoredRow>(StringComparer.OrdinalIgnoreCase);

		private static string Key(DataRow row)
		{
			var id = row.Table.Columns.Cast<DataColumn>().FirstOrDefault(x => x.ColumnName.Equals("Id", StringComparison.OrdinalIgnoreCase));
			return id != null ? row[id].ToString() : String.Join("|", row.ItemArray.Select(x => x.ToString()));
		}

		// A row equal to the one held is no change.
		public void Upsert(DataRow source, long change, Guid token)
		{
			foreach (DataColumn column in source.Table.Columns)
				if (!Data.Columns.Contains(column.ColumnName))
					Data.Columns.Add(column.ColumnName, column.DataType);
			var key = Key(source);
			if (!Rows.TryGetValue(key, out var stored))
				Rows[key] = stored = new StoredRow { Row = Data.Rows.Add() };
			var changed = false;
			foreach (DataColumn column in source.Table.Columns)
				changed |= Assign(stored.Row, Data.Columns[column.ColumnName], source[column]);
			if (changed)
				stored.Touch(change, token);
		}

		public void Set(string key, string column, object value, long change, Guid token)
		{
			if (Rows.TryGetValue(key, out var stored) && Data.Columns.Contains(column) && Assign(stored.Row, Data.Columns[column], value))
				stored.Touch(change, token);
		}

		private static bool Assign(DataRow row, DataColumn column, object value)
		{
			if (value != null && value != DBNull.Value && column.DataType != value.GetType())
				value = column.DataType == typeof(Guid) ? Guid.Parse(value.ToString())
					: Convert.ChangeType(value, column.DataType, CultureInfo.InvariantCulture);
			value = value ?? DBNull.Value;
			if (Equals(row[column], value))
				return false;
			row[column] = value;
			return true;
		}
	}
}
