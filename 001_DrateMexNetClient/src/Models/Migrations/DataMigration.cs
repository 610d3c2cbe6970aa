/*
 * Abstract base for data migrations that inspect the live schema; GetMetadata wraps the connection
 * in DatabaseMetadata using the dialect from the bootstrapper's configuration.
 */
using System.Data.Common;
using DrateMex.Net.Client.Models.Commands;
using NHibernate.Dialect;
using NHibernate.Tool.hbm2ddl;

namespace DrateMex.Net.Client.Models.Migrations
{
	public abstract class DataMigration : IDataMigration
	{
		public abstract uint ExecuteOrder { get; }

		public abstract void Up(DbConnection connection);

		public DatabaseMetadata GetMetadata(DbConnection connection)
		{
			var configuration = AppBootstrapper.NHibernate.Configuration;
			return new DatabaseMetadata(connection, Dialect.GetDialect(configuration.Properties));
		}
	}
}
