/*
 * On MySQL only, drops the hs_documents and hs_tickets tables where they exist. SQLite databases
 * are left unchanged.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System.Data.Common;
	using DrateMex.Net.Client.Helpers;
	using Dapper;
	using DbMigrations;

	public class DropHSDocument : ISchemaMigration
	{
		public uint ExecuteOrder => 33;
		public void Up(DbConnection connection)
		{
			if (!connection.IsSqlite())
			{
				connection.Execute(@"DROP TABLE IF EXISTS hs_documents;
DROP TABLE IF EXISTS hs_tickets;");
			}
		}
	}
}
