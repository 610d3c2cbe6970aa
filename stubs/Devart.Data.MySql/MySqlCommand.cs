// Stand-in for Devart.Data.MySql.MySqlCommand (not served by NuGet): a MySqlConnector command behind the Devart
// connection and transaction types; parameters and data readers are MySqlConnector's own, server errors come out as
// Devart's MySqlException.
using System.Data;
using System.Data.Common;

namespace Devart.Data.MySql
{
	public class MySqlCommand : DbCommand
	{
		private readonly MySqlConnector.MySqlCommand inner = new MySqlConnector.MySqlCommand();
		private MySqlConnection connection;
		private MySqlTransaction transaction;

		public MySqlCommand()
		{
		}

		public MySqlCommand(string commandText, MySqlConnection connection)
		{
			CommandText = commandText;
			Connection = connection;
		}

		public override string CommandText
		{
			get => inner.CommandText;
			set => inner.CommandText = value;
		}

		public override int CommandTimeout
		{
			get => inner.CommandTimeout;
			set => inner.CommandTimeout = value;
		}

		public override CommandType CommandType
		{
			get => inner.CommandType;
			set => inner.CommandType = value;
		}

		public override UpdateRowSource UpdatedRowSource
		{
			get => inner.UpdatedRowSource;
			set => inner.UpdatedRowSource = value;
		}

		public override bool DesignTimeVisible
		{
			get => inner.DesignTimeVisible;
			set => inner.DesignTimeVisible = value;
		}

		public new MySqlConnection Connection
		{
			get => connection;
			set {
				connection = value;
				inner.Connection = value?.Inner;
			}
		}

		protected override DbConnection DbConnection
		{
			get => connection;
			set => Connection = (MySqlConnection) value;
		}

		protected override DbTransaction DbTransaction
		{
			get => transaction;
			set {
				transaction = (MySqlTransaction) value;
				inner.Transaction = transaction?.Inner;
			}
		}

		protected override DbParameterCollection DbParameterCollection => inner.Parameters;

		protected override DbParameter CreateDbParameter() => inner.CreateParameter();

		/// <summary>
		/// Cancel is passed straight through without MySqlException.Translate, so its errors come
		/// out as MySqlConnector exceptions, not as Devart's MySqlException as they would with
		/// dotConnect.
		/// </summary>
		public override void Cancel() => inner.Cancel();

		public override void Prepare() => MySqlException.Translate(() => inner.Prepare());

		public override int ExecuteNonQuery() => MySqlException.Translate(() => inner.ExecuteNonQuery());

		public override object ExecuteScalar() => MySqlException.Translate(() => inner.ExecuteScalar());

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
			=> MySqlException.Translate(() => inner.ExecuteReader(behavior));

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				inner.Dispose();
			base.Dispose(disposing);
		}
	}
}
