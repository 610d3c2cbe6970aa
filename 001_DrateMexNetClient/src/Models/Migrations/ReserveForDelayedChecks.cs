/*
 * Moves stock into reserve for recent checks with Status 1 and a positive Number. The quantities
 * of their lines not tied to unpacking are subtracted from each non-new stock's Quantity and added
 * to reserved_quantity. A ReservedQuantity stock log records each summed amount.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System;
using System.Data.Common;
using System.Linq;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class ReserveForDelayedChecks : IDataMigration
	{
		public uint ExecuteOrder { get { return 38; } }

		public void Up(DbConnection connection)
		{
			// Checks must be dated after midnight eight days back; for example, on a run on the
			// 10th, checks stamped after 00:00 on the 2nd qualify.
			var date = DateTime.Today.AddDays(-8);

			connection.Execute(@"
update Stocks
SET Quantity = Quantity - ifnull((select sum(l.Quantity) 
		from CheckLines as l
		left join Checks as c on c.Id = l.DocId
		Where c.Date > @date 
		and c.Status = 1
		and c.Number > 0
		and l.StockForUnpackingId is null
		and l.GuidStockId = Stocks.Id), 0),
 reserved_quantity = reserved_quantity + ifnull((select sum(l.Quantity) 
		from CheckLines as l
		left join Checks as c on c.Id = l.DocId
		Where c.Date > @date 
		and c.Status = 1
		and c.Number > 0
		and l.StockForUnpackingId is null
		and l.GuidStockId = Stocks.Id), 0)
where IsNew = 0
and Id in (select l.GuidStockId
	from CheckLines as l
	left join Checks as c on c.Id = l.DocId 
	Where c.Date > @date 
		and c.Status = 1
		and c.Number > 0
		and l.StockForUnpackingId is null)",
 new { date = date });

			// Repeats the update's filters plus IsNew = 0, so it logs the same stocks updated
			// above, one row per stock with its summed quantity.
			var rows = connection.Query(@"
select l.GuidStockId as StockId, 
sum(l.Quantity) as Value 
from CheckLines as l left join Checks as c on c.Id = l.DocId left join Stocks as s on s.Id = l.GuidStockId
Where c.Date > @date
and c.Status = 1
and c.Number > 0
and l.StockForUnpackingId is null
and s.IsNew = 0
group by l.GuidStockId",
	new { date = date }).ToList();
			foreach (var row in rows)
				connection.Execute(@"
insert into StockLogs(Id, StockId, Property, Value)
values (@Id, @StockId, 'ReservedQuantity', @Value)",
					new { Id = Guid.NewGuid(), StockId = (object)row.StockId, Value = (object)row.Value });
		}
	}
}
