/*
 * Gives migrations shared access to the bootstrapper's NHibernate configuration and a helper that
 * logs each SQL statement before running it through Dapper.
 */
using System.Data.Common;
using System.Data.SqlClient;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Orders;
using Common.Tools;
using Dapper;
using log4net;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Dialect.Schema;
using NHibernate.Engine;
using NHibernate.Id;
using NHibernate.Linq;
using NHibernate.Mapping;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Param;
using NHibernate.Type;
using NHibernate.Util;
using DrateMex.Net.Client.Models.Commands;
using NHibernate.Tool.hbm2ddl;
using System.Security.Cryptography;
using DrateMex.Net.Client.Models.Results;
using Devart.Data.MySql;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class BaseMigration
	{
		protected Configuration Cfg => AppBootstrapper.NHibernate.Configuration;

		/// <summary>
		/// Every subclass logs under the FixIndexes type name, because the logger is created for
		/// that type rather than for the derived class.
		/// </summary>
		protected ILog log = LogManager.GetLogger(typeof (FixIndexes));

		protected void Execute(DbConnection connection, string sql)
		{
			log.Info(sql);
			connection.Execute(sql);
		}
	}
}
