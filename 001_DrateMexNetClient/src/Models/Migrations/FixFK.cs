/*
 * Adds foreign keys that the NHibernate mappings define but the database lacks. Each mapped
 * physical table open to updates is matched to its live metadata. Every single-column key to a
 * primary key whose target is also updatable gets the dialect's create statement. MySQL error
 * 1452, raised when child rows reference missing parents, triggers one orphan cleanup and a retry.
 */
using System;
using System.Data.Common;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using Common.Tools;
using Dapper;
using log4net;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Dialect.Schema;
using NHibernate.Engine;
using NHibernate.Mapping;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Util;
using Devart.Data.MySql;
using DrateMex.Net.Client.Models.Commands;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class FixFK : BaseMigration, IDataMigration
	{
		public uint ExecuteOrder => 42;

		public void Up(DbConnection connection)
		{
			var dialect = Dialect.GetDialect(Cfg.Properties);
			var metadata = new DatabaseMetadata(connection, dialect);

			var defaultCatalog = PropertiesHelper.GetString("default_catalog", Cfg.Properties, null);
			var defaultSchema = PropertiesHelper.GetString("default_schema", Cfg.Properties, null);

			var mappings = Cfg.CreateMappings();
			foreach (Table table in mappings.IterateTables) {
				if (table.IsPhysicalTable
					&& Configuration.IncludeAction(table.SchemaActions, SchemaAction.Update)) {
					var tableMetadata = metadata.GetTableMetadata(
						table.Name,
						table.Schema,
						table.Catalog,
						table.IsQuoted);

					if (dialect.SupportsForeignKeyConstraintInAlterTable) {
						foreach (ForeignKey fk in table.ForeignKeyIterator) {
							if (fk.IsReferenceToPrimaryKey
								&& fk.Columns.Count == 1
								&& fk.IsGenerated(dialect)
								&& Configuration.IncludeAction(fk.ReferencedTable.SchemaActions, SchemaAction.Update))
							{
									//для mysql есть еще индексы
									if (tableMetadata == null
										|| (tableMetadata.GetForeignKeyMetadata(fk.Name) == null
											&& (!(dialect is MySQLDialect) || tableMetadata.GetIndexMetadata(fk.Name) == null))) {
										// Only keys the database has neither as a constraint nor,
										// on MySQL, as an index of that name reach this point, so
										// existing keys are not recreated.
										var counter = 0;
										var sql = fk.SqlCreateString(
											dialect,
											Cfg.BuildMapping(),
											defaultCatalog,
											defaultSchema);
										// The statement gets at most two attempts: a second 1452
										// rethrows, and any other error is rewrapped with the SQL
										// text.
										while (true) {
											try {
												Execute(connection, sql);
												break;
											}
											catch (MySqlException e) when (e.Code == 1452) {
												if (counter > 0)
													throw;
												log.Warn("Целостность данных нарушена, выполняем очистку", e);
												// Deletes child rows whose key column has no parent;
												// for example, a row holding 7 when the parent table
												// has no id 7.
												var clearSql = $@"
delete `{table.Name}`
from `{table.Name}`
left join `{fk.ReferencedTable.Name}` on `{fk.ReferencedTable.Name}`.`{fk.ReferencedTable.PrimaryKey.Columns[0].Name}` = `{table.Name}`.`{fk.Columns[0].Name}`
where `{fk.ReferencedTable.Name}`.`{fk.ReferencedTable.PrimaryKey.Columns[0].Name}` is null";
												Execute(connection, clearSql);
												counter++;
											}
											catch (Exception e) {
												throw new Exception("Не удалось выполнить запрос " + sql, e);
											}
									}
								}
							}
						}
					}
				}
			}
		}
	}
}
