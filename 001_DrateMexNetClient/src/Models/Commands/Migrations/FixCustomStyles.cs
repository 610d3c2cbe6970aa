/*
 * Data migration, third by order, that deletes the custom styles named IsMarketingPromotion and
 * IsNovelMarketingProduct. Styles with other names stay, and absent rows cause no error.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System.Data.Common;
	using DbMigrations;
	using System.Linq;
	using NHibernate.Dialect.Schema;
	using Config;
	using Dapper;
	using NHibernate.Hql.Ast;
	using NHibernate.Tool.hbm2ddl;
	using DrateMex.Net.Client.Helpers;
	using Common.Tools;
	using DrateMex.Net.Client.Config.NHibernate;

	public class FixCustomStyles : IDataMigration
	{
		public uint ExecuteOrder => 3;

		public void Up(DbConnection connection)
		{
			connection.Execute("delete from CustomStyles where Name in ('IsMarketingPromotion', 'IsNovelMarketingProduct')");
		}
	}
}
