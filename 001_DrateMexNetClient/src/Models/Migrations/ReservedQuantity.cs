/*
 * Moves each stock's WriteoffReservedQuantity into reserved_quantity and logs a ReservedQuantity
 * entry for stocks with a positive amount, reusing the stock id as the log id. It does nothing
 * when the source column is absent.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System.Data.Common;
using System.Linq;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class ReservedQuantity : DataMigration
	{
		public override uint ExecuteOrder { get { return 36; } }

		public override void Up(DbConnection connection)
		{
			var info = GetMetadata(connection).GetTableMetadata("Stocks", null, null, false);
			if (info.GetColumnMetadata("WriteoffReservedQuantity") == null)
				return;

			connection.Execute(@"
update stocks
set reserved_quantity = WriteoffReservedQuantity;

insert into StockLogs(Id, StockId, Property, Value)
select id, id, 'ReservedQuantity', reserved_quantity
from stocks
where reserved_quantity > 0;");
		}
	}
}
