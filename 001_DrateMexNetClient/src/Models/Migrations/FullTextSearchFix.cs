/*
 * Drops the ProductSynonym index from data.offers when SHOW INDEX reports it, then runs OPTIMIZE
 * TABLE; both statements are MySQL syntax.
 */
using Dapper;
using System.Data.Common;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class FullTextSearchFix : ISchemaMigration
	{
		public uint ExecuteOrder => 68;

		public void Up(DbConnection connection)
		{
			var indices = connection.Query("SHOW INDEX FROM data.offers WHERE Key_name = 'ProductSynonym'");
			if (indices.Any() ) {
				connection.Execute(@"
alter table data.offers
drop index ProductSynonym;
OPTIMIZE table data.offers;");
			}
		}
	}
}
