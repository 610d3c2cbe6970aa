/*
 * Schema migration that, for each of Pricetagitems, PriceTags and PriceTagSettings, replaces the
 * table with its tmp-prefixed copy when that copy exists. It then deletes price tag items whose
 * PriceTagId matches no price tag.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using DbMigrations;
	using System.Data.Common;
	using System.Linq;
	using NHibernate.Dialect.Schema;
	using Config;
	using Dapper;
	using NHibernate.Hql.Ast;
	using NHibernate.Tool.hbm2ddl;
	using DrateMex.Net.Client.Helpers;
	using Common.Tools;
	using DrateMex.Net.Client.Config.NHibernate;

	public class FixPriceTagItems : ISchemaMigration
	{
		public uint ExecuteOrder => 24;

		private bool IsTableExists(DbConnection connection, string tablename)
		{
			var sql = connection.IsSqlite() ? "SELECT name FROM sqlite_master WHERE name =  @name" : "SHOW TABLES LIKE @name";
			var tables = connection.Query<string>(sql, new { name = tablename }).ToList();
			return tables.Any();
		}

		public void Up(DbConnection connection)
		{
			if (IsTableExists(connection, "tmpPriceTagItems"))
			{
				// The old table is dropped before the rename because the target name must be free.
				connection.Execute(@"
				DROP TABLE Pricetagitems;
				ALTER TABLE tmpPricetagitems RENAME TO Pricetagitems;");
			}
			if (IsTableExists(connection, "tmpPriceTags"))
			{
				connection.Execute(@"
				DROP TABLE PriceTags;
				ALTER TABLE tmpPriceTags RENAME TO PriceTags;");
			}
			if (IsTableExists(connection, "tmpPriceTagSettings"))
			{
				connection.Execute(@"
				DROP TABLE PriceTagSettings;
				ALTER TABLE tmpPriceTagSettings RENAME TO PriceTagSettings;");
			}

			// Runs after the swaps, so orphans are judged against the final PriceTags table. It
			// runs every time, even when no tmp tables exist.
			connection.Execute(@"
				DELETE FROM Pricetagitems
				WHERE PriceTagId NOT IN (SELECT id FROM PriceTags);");
		}
	}
}
