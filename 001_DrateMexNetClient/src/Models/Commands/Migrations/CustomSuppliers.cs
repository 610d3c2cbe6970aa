/*
 * Copies custom suppliers into companies as new companies, using the supplier name for both Name
 * and FullName. Suppliers whose name already exists in companies are skipped.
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

	public class CustomSuppliers : IMigration
	{
		public uint ExecuteOrder => 2;

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
	insert into companies (id, Name, FullName, isNew)
	select Id, Name, Name, 1 from CustomSuppliers
	where Name not in (select Name from companies);
				");
		}
	}
}
