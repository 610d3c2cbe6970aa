/*
 * NHibernate driver that creates Devart MySQL connections and commands and uses @-prefixed named
 * parameters in both SQL and parameter names. It prepares no commands, keeps no more than one
 * reader open and batches multiple queries through BasicResultSetsCommand.
 */
using System.Data.Common;
using Devart.Data.MySql;
using NHibernate.Driver;
using NHibernate.Engine;

namespace DrateMex.Net.Client.Config.NHibernate
{
	public class DevartDriver : DriverBase
	{
		public override bool UseNamedPrefixInSql => true;

		public override bool UseNamedPrefixInParameter => true;

		public override string NamedPrefix => "@";

		public override bool SupportsMultipleOpenReaders => false;

		protected override bool SupportsPreparingCommands => false;

		public override bool SupportsMultipleQueries => true;

		public override DbConnection CreateConnection()
		{
			return new MySqlConnection();
		}

		public override DbCommand CreateCommand()
		{
			return new MySqlCommand();
		}

		public override IResultSetsCommand GetResultSetsCommand(ISessionImplementor session)
		{
			return new BasicResultSetsCommand(session);
		}
	}
}
