/*
 * Data migration, first by its order of 1, that sets the AllowReturn background style's background
 * to RoyalBlue.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System.Data.Common;
	using DrateMex.Net.Client.Helpers;
	using Dapper;
	using DbMigrations;

	public class AllowReturnCustomStyles : IDataMigration
	{
		public uint ExecuteOrder => 1;

		public void Up(DbConnection connection)
		{
			connection.Execute("update CustomStyles set Background = 'RoyalBlue' where Name = 'AllowReturn' and IsBackground = 1");
		}
	}
}
