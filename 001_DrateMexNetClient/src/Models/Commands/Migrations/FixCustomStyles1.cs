/*
 * Data migration with order 55 that deletes the custom style named IsReject.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System.Data.Common;
	using Dapper;
	using DbMigrations;

	public class FixCustomStyles1 : IDataMigration
	{
		public uint ExecuteOrder => 55;

		public void Up(DbConnection connection)
		{
			connection.Execute("delete from CustomStyles where Name in ('IsReject')");
		}
	}
}
