// Stand-in for Devart.Data.MySql.MySqlTransaction (not served by NuGet): keeps the Devart connection as its
// Connection and hands the work on to MySqlConnector's transaction.
using System.Data;
using System.Data.Common;

namespace Devart.Data.MySql
{
	public class MySqlTransaction : DbTransaction
	{
		private readonly MySqlConnection connection;

		internal MySqlTransaction(MySqlConnection connection, MySqlConnector.MySqlTransaction inner)
		{
			this.connection = connection;
			Inner = inner;
		}

		internal MySqlConnector.MySqlTransaction Inner { get; }

		protected override DbConnection DbConnection => connection;

		public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

		public override void Commit() => MySqlException.Translate(() => Inner.Commit());

		public override void Rollback() => MySqlException.Translate(() => Inner.Rollback());

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Inner.Dispose();
			base.Dispose(disposing);
		}
	}
}
