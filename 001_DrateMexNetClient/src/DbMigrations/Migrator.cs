using System;
using System.Data.Common;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands.Migrations;
using log4net;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Dialect.Schema;
using NHibernate.Mapping;
using NHibernate.Tool.hbm2ddl;

namespace DbMigrations
{
	/// <summary>
	/// Brings a database to the mapping: the pending schema migrations on the raw connection, the schema update, the
	/// per-table fixes, then the pending data migrations. Each migration that runs is recorded once in
	/// SchemaMigrations under the full name of its class. A database without any mapped table is created from the
	/// mapping and every migration is recorded as applied without running.
	/// </summary>
	public class Migrator
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(Migrator));

		// Per-table fixes: each gives the SQL a table still needs, or null.
		private static readonly Func<ITableMetadata, string>[] tableMigrations = {
			WaybillIdToGuid.Migrate,
			CatalogNamesDropGuid.Migrate,
		};

		private readonly Configuration configuration;

		public Migrator(Configuration configuration)
		{
			this.configuration = configuration;
		}

		public void Migrate(DbConnection connection)
		{
			connection.Execute("create table if not exists SchemaMigrations (Name varchar(255) not null primary key)");
			var tables = configuration.CreateMappings().IterateTables.Where(x => x.IsPhysicalTable).ToArray();
			var existing = Metadata(connection);
			var fresh = !tables.Any(x => existing.GetTableMetadata(x.Name, x.Schema, x.Catalog, x.IsQuoted) != null);
			var schemaMigrations = Migrations<ISchemaMigration>();
			var dataMigrations = Migrations<IDataMigration>();

			if (fresh) {
				UpdateSchema();
				// The sync reads the stock actions and logs in the order of the RowId that the RowId migration adds outside
				// the mapping.
				if (!DrateMex.Net.Client.Helpers.DbConnectionHelper.IsSqlite(connection))
					foreach (var table in new[] {"StockActions", "StockLogs"})
						connection.Execute($"alter table {table} add column RowId int unsigned not null AUTO_INCREMENT, add unique (RowId)");
				foreach (var type in schemaMigrations.Concat(dataMigrations).Where(x => !IsApplied(connection, x)))
					connection.Insert(new SchemaMigration(type.FullName));
				return;
			}

			Run(connection, schemaMigrations);
			UpdateSchema();
			var metadata = Metadata(connection);
			foreach (var table in tables) {
				var tableMetadata = metadata.GetTableMetadata(table.Name, table.Schema, table.Catalog, table.IsQuoted);
				if (tableMetadata == null)
					continue;
				foreach (var sql in tableMigrations.Select(x => x(tableMetadata)).Where(x => x != null)) {
					log.Info(sql);
					connection.Execute(sql);
				}
			}
			Run(connection, dataMigrations);
		}

		// Migrations of one kind in the order they run: by ExecuteOrder, equal orders by class name.
		private static Type[] Migrations<T>() where T : IMigration
		{
			return DrateMex.Net.Client.Config.NHibernate.NHibernate.Types(typeof(T).Assembly)
				.Where(x => typeof(T).IsAssignableFrom(x) && x.IsClass && !x.IsAbstract)
				.Select(x => (type: x, migration: (IMigration)Activator.CreateInstance(x)))
				.OrderBy(x => x.migration.ExecuteOrder)
				.ThenBy(x => x.type.FullName, StringComparer.Ordinal)
				.Select(x => x.type)
				.ToArray();
		}

		private static void Run(DbConnection connection, Type[] migrations)
		{
			// A migration may record another one it ran itself, so each is checked just before it runs.
			foreach (var type in migrations) {
				if (IsApplied(connection, type))
					continue;
				log.Info($"Выполняю миграцию {type.FullName}");
				((IMigration)Activator.CreateInstance(type)).Up(connection);
				connection.Insert(new SchemaMigration(type.FullName));
			}
		}

		private static bool IsApplied(DbConnection connection, Type type)
		{
			return connection.ExecuteScalar<int>("select count(*) from SchemaMigrations where Name = @name",
				new { name = type.FullName }) > 0;
		}

		private DatabaseMetadata Metadata(DbConnection connection)
		{
			return new DatabaseMetadata(connection, Dialect.GetDialect(configuration.Properties));
		}

		// Statements the update cannot run (a foreign key over orphan rows) are logged and left to FixFK.
		private void UpdateSchema()
		{
			var update = new SchemaUpdate(configuration);
			update.Execute(false, true);
			foreach (var exception in update.Exceptions)
				log.Warn("Не удалось обновить схему", exception);
		}
	}
}
