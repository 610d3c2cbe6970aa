/*
 * Drops the sgtins table; IF EXISTS lets the statement succeed on databases that have no such
 * table.
 */
using System.Data.Common;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Print;
using Dapper;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	public class SgtinAddId : ISchemaMigration
	{
		public uint ExecuteOrder => 38;

		public void Up(DbConnection connection)
		{
			connection.Execute(@"DROP TABLE IF EXISTS sgtins;");
		}
	}
}
