/*
 * Copies ReservedQuantity into WriteoffReservedQuantity for every stock row, with no filter
 * applied.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System.Data.Common;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class ReserveQuantity : IDataMigration
	{
		public uint ExecuteOrder { get { return 9; } }

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
update Stocks
set WriteoffReservedQuantity = ReservedQuantity");
		}
	}
}
