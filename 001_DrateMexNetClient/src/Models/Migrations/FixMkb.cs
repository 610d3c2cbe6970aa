/*
 * Recreates mkb_catalog_names without foreign keys, but only when the table already exists. It
 * drops the table and builds one keyed on (mkb_id, name_id), so existing rows are lost.
 */
using System.Data.Common;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Tool.hbm2ddl;

namespace DrateMex.Net.Client.Models.Migrations
{
	//FixMkb1 создавала таблицу с внешними ключами, а запросы не удалась. Поэтому создаем таблицу заново
	public class FixMkb : BaseMigration, ISchemaMigration
	{
		public uint ExecuteOrder => 0;

		public void Up(DbConnection connection)
		{
			var metadata = new DatabaseMetadata(connection, Dialect.GetDialect(Cfg.Properties));
			var table = metadata.GetTableMetadata("mkb_catalog_names", null, null, false);
			if (table == null)
				return;

			connection.Execute("drop table if exists mkb_catalog_names;");

			// SQLite declares name_id as UNIQUEIDENTIFIER, while MySQL stores the same value as
			// char(36).
			if (connection.IsSqlite()) {
				connection.Execute(
					@"
					CREATE TABLE mkb_catalog_names (
					    mkb_id INT NOT NULL,
					    name_id UNIQUEIDENTIFIER NOT NULL,
					    PRIMARY KEY (mkb_id, name_id)
					);");
			}
			else {
				connection.Execute(
					@"
				CREATE TABLE mkb_catalog_names (
				  mkb_id int(11) NOT NULL,
				  name_id char(36) NOT NULL,
				  PRIMARY KEY (mkb_id, name_id)
				);");
			}
		}
	}
}
