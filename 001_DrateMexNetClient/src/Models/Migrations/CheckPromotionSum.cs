/*
 * Sets promotion_sum on every check to the RetailCost times Quantity total of its promotion-linked
 * lines, or 0 when it has none.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System.Data.Common;
using System.Linq;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class CheckPromotionSum : IDataMigration
	{
		public uint ExecuteOrder { get { return 35; } }

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
update checks
set promotion_sum = ifnull((select sum(cl.RetailCost * cl.Quantity) from checklines cl where cl.DocId = checks.Id and cl.PromotionId is not null), 0)");
		}
	}
}
