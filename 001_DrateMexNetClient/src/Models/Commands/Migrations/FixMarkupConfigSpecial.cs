/*
 * Deletes markup assortments whose group no longer exists. It then deletes type 3 markup configs
 * that point at neither a group nor an assortment, or at a missing one.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System;
	using NHibernate.Dialect.Schema;
	using Config;
	using Dapper;
	using NHibernate.Hql.Ast;
	using Common.Tools;
	using System.Data.Common;
	using DrateMex.Net.Client.Config.NHibernate;
	using DbMigrations;

	public class FixMarkupConfigSpecial : IDataMigration
	{
		public uint ExecuteOrder => 39;

		public void Up(DbConnection connection)
		{
			// Assortments are deleted first, so configs pointing at them are caught by the second
			// delete.
			connection.Execute(@"
				DELETE FROM markupassortment
				WHERE MarkupGroupId NOT IN (SELECT Id FROM markupgroups);

				DELETE FROM markupconfigs
				WHERE Type = 3
				  AND ((MarkupGroupId IS NULL AND MarkupAssortmentId IS NULL)
					OR (MarkupGroupId NOT IN (SELECT Id FROM markupgroups))
					OR (MarkupAssortmentId NOT IN (SELECT Id FROM markupassortment)))");
		}
	}
}
