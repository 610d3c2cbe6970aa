/*
 * Replaces ЖНВЛС with ЖВНЛП in the Description of every row in data.customstyles that contains it.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System.Data.Common;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class ReplaceGvnls : IDataMigration
	{
		public uint ExecuteOrder { get { return 57; } }

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
UPDATE data.customstyles SET Description=REPLACE(Description,'ЖНВЛС','ЖВНЛП') WHERE Description LIKE '%ЖНВЛС%'
			");
		}
	}
}
