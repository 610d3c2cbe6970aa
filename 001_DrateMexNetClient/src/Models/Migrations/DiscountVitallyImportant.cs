/*
 * Seeds discount_value_vitally_important from DiscountValue for discount types whose algorithm is
 * 0 or 2 and that don't ignore vitally important goods.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System.Data.Common;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class DiscountVitallyImportant : IDataMigration
	{
		public uint ExecuteOrder { get { return 40; } }

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
update DiscountTypes
set discount_value_vitally_important = DiscountValue
where DiscountAlgorithmId in (0, 2) and IgnoreVitallyImportant = 0");
		}
	}
}
