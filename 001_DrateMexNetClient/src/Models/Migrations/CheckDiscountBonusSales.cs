/*
 * Backfills bonus-sale discounts for checks dated after 2020-01-01. Bonus lines are flagged first,
 * and then each check sums its lines' flags, so the two statements must stay in this order.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System.Data.Common;
using System.Linq;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class CheckDiscountBonusSales : IDataMigration
	{
		public uint ExecuteOrder { get { return 39; } }

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
update checklines
set discount_bonus_sales = 1
where is_bonus = 1 and DocId in (select Id from checks where Date > '2020-01-01')");

			connection.Execute(@"
update checks
set discount_bonus_sales = (
  select sum(cl.discount_bonus_sales) 
  from checklines cl where cl.DocId = checks.Id)
where Date > '2020-01-01'");
		}
	}
}
