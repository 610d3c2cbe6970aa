/*
 * Drops duplicate MySQL indexes. For each table, live indexes are grouped by column list, and
 * within every group of two or more, the ones the NHibernate mapping doesn't account for are
 * removed. If none in a group is accounted for, all of them are dropped. Unmapped tables are left
 * untouched, and SQLite is skipped entirely.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;
using Common.Tools;
using Dapper;
using NHibernate.Cfg;
using NHibernate.Dialect.Schema;
using NHibernate.Mapping;
using NHibernate.Util;
using DrateMex.Net.Client.Config.NHibernate;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class FixIndexes : BaseMigration, ISchemaMigration
	{
		public uint ExecuteOrder => 41;

		public void Up(DbConnection connection)
		{
			if (connection.IsSqlite())
				return;

			var cfg = AppBootstrapper.NHibernate.Configuration;
			var defaultCatalog = PropertiesHelper.GetString("default_catalog", cfg.Properties, null);
			var defaultSchema = PropertiesHelper.GetString("default_schema", cfg.Properties, null);
			var schema = new DevartMySqlSchema(connection);
			var tables = schema.GetTables(defaultCatalog, defaultSchema, null, null);
			var mappings = cfg.CreateMappings();
			var nhtables = mappings.IterateTables.ToDictionary(x => x.Name, StringComparer.InvariantCultureIgnoreCase);
			foreach (DataRow row in tables.Rows) {
				var info = schema.GetTableMetadata(row, true);
				var indices = info.GetIndexes();
				// The grouping key is the case-insensitive sorted column names, so indexes on (b,
				// a) and (A, B) count as duplicates.
				var duplicated = indices
					.GroupBy(x => x.Columns.OrderBy(a => a.Name).Implode(b => b.Name, ", "), StringComparer.InvariantCultureIgnoreCase)
					.Where(x => x.Count() > 1)
					.ToArray();
				if (nhtables.TryGetValue(info.Name, out var nhtable)) {
					var toDrop = duplicated.SelectMany(x => x.Where(y => !IsDefined(y, nhtable)));
					foreach (var indexMetadata in toDrop) {
						Execute(connection, $"alter table `{info.Name}` drop index `{indexMetadata.Name}`");
					}
				}
			}
		}

		/// <summary>
		/// An index counts as defined when the mapping has an index or unique key with its name, or
		/// a foreign key whose comma-joined column names equal that name, or when it is RowId on
		/// stocklogs or stockactions.
		/// </summary>
		private static bool IsDefined(IIndexMetadata index, Table table)
		{
			if (table.Name.Match("stocklogs")
				|| table.Name.Match("stockactions")) {
				if (index.Name.Match("RowId"))
					return true;
			}

			if (table.GetIndex(index.Name) != null)
				return true;

			if (table.GetUniqueKey(index.Name) != null)
				return true;

			var fk = table.ForeignKeyIterator.FirstOrDefault(x => x.Columns.Implode(a => a.Name, ", ") == index.Name);
			if (fk != null)
				return true;

			return false;
		}
	}
}
