/*
 * Marks checks containing lines from stocks tied to an internet order. Each such check gets
 * Is_Internet_Order = 1 and internet_order_sum set to the retail value of just those lines. Stock
 * actions on such stocks are flagged as well, while other checks keep their values.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System.Data.Common;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class SetInternetOrderInfo : IDataMigration
	{
		public uint ExecuteOrder { get { return 24; } }

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
UPDATE Checks
SET internet_order_sum = (SELECT SUM(cl.RetailCost*cl.Quantity) AS internet_order_sum
	FROM checklines cl 
	JOIN stocks s ON s.Id = cl.GuidStockId
	WHERE s.InternetOrderId IS NOT NULL
		AND Checks.Id = cl.DocId
	GROUP BY cl.DocId) 
, Is_Internet_Order = 1
WHERE Id IN (SELECT DISTINCT cl.DocId
	FROM checklines cl 
	JOIN stocks s ON s.Id = cl.GuidStockId
	WHERE s.InternetOrderId IS NOT NULL
		AND Checks.Id = cl.DocId);

UPDATE stockactions 
SET Is_Internet_Order = 1
WHERE stockactions.StockId IN (SELECT DISTINCT s.Id
	FROM stocks s
	WHERE s.InternetOrderId IS NOT NULL)");
		}
	}
}
