using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Common.Tools;
using Dapper;
using NHibernate.Dialect;
using NHibernate.Mapping;

namespace DrateMex.Net.Client.Models.Commands
{
	/// <summary>
	/// Loads the server's answer into the local database. The answer holds one "&lt;table&gt;.txt" per table (or
	/// "&lt;table&gt;_.txt" for a snake_case table), each a DataTable written as XML with its schema
	/// (DataTable.WriteXml(XmlWriteMode.WriteSchema)), the format of the upload. Rows are matched by Id (by every
	/// column for a table without Id) and updated or inserted; a row changed here and not sent yet (its IsNew flag set)
	/// keeps the local values and goes to the server with the next sync. Runs in the caller's transaction.
	/// </summary>
	public class ImportCommand : BaseCommand
	{
		private IEnumerable<ImportItem> items;

		public ImportCommand(IEnumerable<ImportItem> items, Login login)
		{
			this.items = items;
			Login = login;
		}

		// A table or a column the mapping does not know fails the import; otherwise it is skipped with a warning.
		public bool Strict { get; set; } = true;

		protected override void Run()
		{
			InitSession();
			using (var transaction = Session.BeginTransaction()) {
				Import();
				transaction.Commit();
			}
		}

		// The number of rows written.
		public int Import()
		{
			var dialect = Dialect.GetDialect(Configuration.Properties);
			var tables = new List<(ImportItem item, Table table)>();
			foreach (var item in items) {
				item.MappingTables = Configuration.ClassMappings
					.Where(x => x.Table.Name.Equals(item.TableName, StringComparison.OrdinalIgnoreCase))
					.ToArray();
				var table = item.MappingTables.Select(x => x.Table).FirstOrDefault()
					?? Configuration.CollectionMappings.Select(x => x.CollectionTable)
						.FirstOrDefault(x => x != null && x.Name.Equals(item.TableName, StringComparison.OrdinalIgnoreCase));
				if (table == null) {
					if (Strict)
						throw new Exception($"Не удалось найти таблицу {item.TableName} для загрузки данных");
					Log.Warn($"Таблица {item.TableName} не найдена, данные пропущены");
					continue;
				}
				tables.Add((item, table));
			}

			var result = 0;
			foreach (var (item, table) in Ordered(tables)) {
				Token.ThrowIfCancellationRequested();
				var count = Import(item, table, dialect);
				Log.Debug($"Загружена {item.TableName}, строк {count}");
				result += count;
			}
			return result;
		}

		// A table comes after the tables its foreign keys point to, so a line finds its document.
		private static IEnumerable<(ImportItem item, Table table)> Ordered(List<(ImportItem item, Table table)> tables)
		{
			var left = tables.ToList();
			while (left.Count > 0) {
				var ready = left.Where(x => !x.table.ForeignKeyIterator
						.Any(key => key.ReferencedTable != x.table && left.Any(y => y.table == key.ReferencedTable)))
					.ToList();
				// A cycle of references: the rest in the order given.
				if (ready.Count == 0)
					ready = left.ToList();
				foreach (var x in ready) {
					left.Remove(x);
					yield return x;
				}
			}
		}

		private int Import(ImportItem item, Table table, Dialect dialect)
		{
			var data = item.Read();
			var tableColumns = table.ColumnIterator.ToArray();
			var columns = new List<(DataColumn data, Column column)>();
			foreach (DataColumn dataColumn in data.Columns) {
				var column = tableColumns.FirstOrDefault(x => x.Name.Equals(dataColumn.ColumnName, StringComparison.OrdinalIgnoreCase));
				if (column == null) {
					if (Strict)
						throw new Exception($"Не удалось найти колонку {dataColumn.ColumnName} таблицы {item.TableName}");
					Log.Warn($"Колонка {dataColumn.ColumnName} таблицы {item.TableName} не найдена, значения пропущены");
					continue;
				}
				columns.Add((dataColumn, column));
			}

			// The dirty flag is the local state of the row, not data: it is not taken from the answer.
			var dirty = item.MappingTables
				.SelectMany(x => x.PropertyIterator)
				.Where(x => x.Name.Equals("IsNew", StringComparison.OrdinalIgnoreCase))
				.Select(x => x.ColumnIterator.OfType<Column>().First().Name)
				.FirstOrDefault();
			if (dirty != null)
				columns.RemoveAll(x => x.column.Name.Equals(dirty, StringComparison.OrdinalIgnoreCase));
			if (columns.Count == 0)
				return 0;

			var keys = columns.Where(x => x.column.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)).ToList();
			if (keys.Count == 0)
				keys = columns;
			var values = columns.Except(keys).ToList();

			string Name(Column column) => dialect.QuoteForColumnName(column.Name);
			string Param((DataColumn data, Column column) x) => "@p" + columns.IndexOf(x);
			var tableName = dialect.QuoteForTableName(table.Name);
			var where = keys.Implode(x => Name(x.column) + " = " + Param(x), " and ");
			var exists = $"select count(*) from {tableName} where {where}";
			var update = values.Count == 0
				? null
				: $"update {tableName} set {values.Implode(x => Name(x.column) + " = " + Param(x), ", ")} where {where}"
					+ (dirty != null ? $" and {dialect.QuoteForColumnName(dirty)} = 0" : "");
			var insert = $"insert into {tableName} ({columns.Implode(x => Name(x.column), ", ")})"
				+ $" values ({columns.Implode(Param, ", ")})";

			var ids = new List<object>();
			var count = 0;
			foreach (DataRow row in data.Rows) {
				var parameters = new DynamicParameters();
				foreach (var column in columns) {
					var value = row[column.data];
					parameters.Add(Param(column).Substring(1), value is DBNull ? null : value);
				}
				int written;
				if (Session.Connection.ExecuteScalar<long>(exists, parameters) > 0)
					written = update == null ? 0 : Session.Connection.Execute(update, parameters);
				else
					written = Session.Connection.Execute(insert, parameters);
				count += written;
				if (written > 0 && keys != columns)
					ids.Add(row[keys[0].data]);
			}
			// Screens of the types that want them get the ids; the others reload everything (null).
			item.NotifyIds = item.MappingTables.Any(x => typeof(INotifySyncIds).IsAssignableFrom(x.MappedClass))
				? ids.ToArray()
				: null;
			return count;
		}

		public class ImportItem
		{
			public ImportItem(string fileName)
			{
				FileName = fileName;
				var name = Path.GetFileNameWithoutExtension(fileName);
				TableName = name.EndsWith("_") ? name.Substring(0, name.Length - 1) : name;
			}

			public string FileName { get; }
			public string TableName { get; }
			// The mapped classes stored in the table, known after the import.
			public IEnumerable<PersistentClass> MappingTables { get; set; } = new PersistentClass[0];
			// The ids of the rows written, for the change messages of the screens.
			public object[] NotifyIds { get; set; }

			public DataTable Read()
			{
				var table = new DataTable();
				table.ReadXml(FileName);
				return table;
			}

			// The tables of an unpacked answer, in the order of their names.
			public static List<ImportItem> GetDbData(string dir)
			{
				return Directory.GetFiles(dir, "*.txt")
					.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
					.Select(x => new ImportItem(x))
					.ToList();
			}

			public override string ToString()
			{
				return TableName;
			}
		}
	}
}
