/*
 * Schema migration that drops inventoryline2s and inventorydoc2s, but only when inventorydoc2s
 * exists. It looks for the table with a query that fits the database kind.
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

	public class FixArtefactTable : ISchemaMigration
	{
		public uint ExecuteOrder => 21;

		private bool IsTableExists(DbConnection connection, string tablename)
		{
			// SQLite lists its tables in sqlite_master. MySQL's SHOW TABLES LIKE treats the name
			// as a pattern. Either way, any returned row counts as existing.
			var sql = connection.IsSqlite() ? "SELECT name FROM sqlite_master WHERE name =  @name" : "SHOW TABLES LIKE @name";
			var tables = connection.Query<string>(sql, new { name = tablename }).ToList();
			return tables.Any();
		}

		public void Up(DbConnection connection)
		{
			if (IsTableExists(connection, "inventorydoc2s"))
			{
				connection.Execute(@"DROP TABLE inventoryline2s;
DROP TABLE inventorydoc2s;");
			}
		}
	}
}
