/*
 * Sets the update_mnn flag to 1 on every localsettings row.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System.Data.Common;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class UpdateMnn : IDataMigration
	{
		public uint ExecuteOrder { get { return 62; } }

		public void Up(DbConnection connection)
		{
			connection.Execute("update localsettings set update_mnn = 1");
		}
	}
}
