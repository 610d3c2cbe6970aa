/*
 * Applies the same ЖНВЛС to ЖВНЛП replacement to discount type names in data.discounttypes that
 * contain it.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System.Data.Common;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class ReplaceGvnlsDiscountType : IDataMigration
	{
		public uint ExecuteOrder => 60;

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
UPDATE data.discounttypes SET Name=REPLACE(Name,'ЖНВЛС','ЖВНЛП') WHERE Name LIKE '%ЖНВЛС%'
			");
		}
	}
}
