/*
 * Sets status 1 on every visible sgtin_items row that already has a request_id; hidden or
 * unrequested rows are untouched.
 */
using System.Data.Common;
using Dapper;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	public class SgtinAddStatus : IDataMigration
	{
		public uint ExecuteOrder => 39;

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
UPDATE sgtin_items
  SET status = 1
WHERE hidden = 0 AND request_id IS NOT NULL;");
		}
	}
}
