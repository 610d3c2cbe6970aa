/*
 * Returns the statement that drops GuidId from CatalogNames. It returns null when the metadata
 * belongs to another table or the column is already gone.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System.Data.Common;
	using DrateMex.Net.Client.Helpers;
	using Common.Tools;
	using Dapper;
	using DbMigrations;
	using NHibernate.Dialect.Schema;

	public class CatalogNamesDropGuid
	{
		public static string Migrate(ITableMetadata table)
		{
			if (!table.Name.Match("CatalogNames"))
				return null;
			if (table.GetColumnMetadata("GuidId") == null)
				return null;
			return "alter table CatalogNames drop column GuidId";
		}
	}
}
