/*
 * Recounts products_count for every check as its number of distinct product, catalog and producer
 * combinations; for example, three lines where two share all three keys give 2.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System.Data.Common;
using System.Linq;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class CheckProductsCount : IDataMigration
	{
		public uint ExecuteOrder { get { return 37; } }

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
update checks
set products_count = (
  select count(p.DocId) 
  from (select cl.DocId from checklines cl  group BY cl.DocId, cl.ProductGuidId, cl.CatalogGuidId, cl.ProducerId) as p
  where p.DocId = checks.Id)");
		}
	}
}
