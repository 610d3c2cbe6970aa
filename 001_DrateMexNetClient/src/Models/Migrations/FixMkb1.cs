/*
 * Recreates mkb_catalog_names with cascading foreign keys to mkb and CatalogNames, again only when
 * the table already exists and discarding its rows. SQLite declares the keys inline, while MySQL
 * creates the table and then adds them with ALTER TABLE. Each constraint is named after its
 * column.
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
	public class FixMkb1 : BaseMigration, ISchemaMigration
	{
		public uint ExecuteOrder => 45;

		public void Up(DbConnection connection)
		{
			var metadata = new DatabaseMetadata(connection, Dialect.GetDialect(Cfg.Properties));
			var table = metadata.GetTableMetadata("mkb_catalog_names", null, null, false);
			if (table == null)
				return;

			connection.Execute("drop table if exists mkb_catalog_names;");

			if (connection.IsSqlite()) {
				connection.Execute(
					@"
					CREATE TABLE mkb_catalog_names (
						mkb_id INT NOT NULL,
						name_id UNIQUEIDENTIFIER NOT NULL,
						PRIMARY KEY (mkb_id, name_id),
						CONSTRAINT name_id FOREIGN KEY (name_id)
						REFERENCES CatalogNames ON DELETE CASCADE,
						CONSTRAINT mkb_id FOREIGN KEY (mkb_id)
						REFERENCES mkb ON DELETE CASCADE
					);");
			}
			else {
				// The three statements go in one Execute call, so the connection must accept
				// multiple statements per command, and the CREATE must come before the ALTERs.
				connection.Execute(
					@"
				CREATE TABLE mkb_catalog_names (
					mkb_id int(11) NOT NULL,
					name_id char(36) NOT NULL,
					PRIMARY KEY (mkb_id, name_id));

				ALTER TABLE mkb_catalog_names
				ADD CONSTRAINT mkb_id FOREIGN KEY (mkb_id)
				REFERENCES mkb (id) ON DELETE CASCADE;

				ALTER TABLE mkb_catalog_names
				ADD CONSTRAINT name_id FOREIGN KEY (name_id)
				REFERENCES catalognames (Id) ON DELETE CASCADE;");
			}
		}
	}
}
