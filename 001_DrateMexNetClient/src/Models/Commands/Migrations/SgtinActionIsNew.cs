/*
 * Redefines sgtin_items.is_new as a non-null TINYINT(1) with default 0. Nothing runs on SQLite
 * connections, or when NHibernate's schema metadata finds no sgtin_items table.
 */
using System.Data.Common;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Migrations;
using Dapper;
using NHibernate.Dialect;
using NHibernate.Dialect.Schema;
using NHibernate.Tool.hbm2ddl;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	public class SgtinActionIsNew : BaseMigration, ISchemaMigration
	{
		public uint ExecuteOrder => 50;

		public void Up(DbConnection connection)
		{
			if (connection.IsSqlite())
				return;
			// The dialect comes from Cfg.Properties, inherited from BaseMigration, and the
			// metadata reads the live schema.
			var meta = new DatabaseMetadata(connection, Dialect.GetDialect(Cfg.Properties));
			var table = meta.GetTableMetadata("sgtin_items", null, null, false);
			// Without the table there is nothing to alter, so the step ends without running the
			// ALTER.
			if (table == null)
				return;
			connection.Execute(@"ALTER TABLE sgtin_items CHANGE COLUMN is_new is_new TINYINT(1) NOT NULL DEFAULT 0;");
		}
	}
}
