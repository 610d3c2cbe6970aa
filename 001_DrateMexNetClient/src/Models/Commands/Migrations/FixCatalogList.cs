/*
 * Deletes markup assortment rows whose ProducerId, CategoryId, CatalogListId and MnnId are all
 * null.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System.Data.Common;
	using Dapper;
	using DbMigrations;

	public class FixCatalogList : IDataMigration
	{
		public uint ExecuteOrder => 45;

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
				DELETE FROM markupassortment
				WHERE ProducerId IS NULL
					AND CategoryId IS NULL
					AND CatalogListId IS NULL
					AND MnnId IS NULL");
		}
	}
}
