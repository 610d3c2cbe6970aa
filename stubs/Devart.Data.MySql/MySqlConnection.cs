// Stand-in for Devart.Data.MySql.MySqlConnection (dotConnect for MySQL, not served by NuGet): only the members
// DrateMex.Net calls, handing on to MySqlConnector. NHibernate's DevartDriver and Dapper reach the server through it.
using System.Data;
using System.Data.Common;

namespace Devart.Data.MySql
{
	public class MySqlConnection : DbConnection
	{
		public MySqlConnection()
		{
			Inner = new MySqlConnector.MySqlConnection();
		}

		public MySqlConnection(string connectionString)
		{
			Inner = new MySqlConnector.MySqlConnection(connectionString);
		}

		internal MySqlConnector.MySqlConnection Inner { get; }

		public override string ConnectionString
		{
			get => Inner.ConnectionString;
			set => Inner.ConnectionString = value;
		}

		public override int ConnectionTimeout => Inner.ConnectionTimeout;

		public override string Database => Inner.Database;

		public override string DataSource => Inner.DataSource;

		public override string ServerVersion => Inner.ServerVersion;

		public override ConnectionState State => Inner.State;

		public override void Open()
		{
			var state = State;
			MySqlException.Translate(() => Inner.Open());
			OnStateChange(new StateChangeEventArgs(state, State));
		}

		public override void Close()
		{
			var state = State;
			Inner.Close();
			OnStateChange(new StateChangeEventArgs(state, State));
		}

		public override void ChangeDatabase(string databaseName)
		{
			MySqlException.Translate(() => Inner.ChangeDatabase(databaseName));
		}

		// NHibernate's MySQLDataBaseSchema reads the metadata collections through these.
		public override DataTable GetSchema() => MySqlException.Translate(() => Inner.GetSchema());

		public override DataTable GetSchema(string collectionName)
			=> MySqlException.Translate(() => Inner.GetSchema(collectionName));

		public override DataTable GetSchema(string collectionName, string[] restrictionValues)
		{
			// Devart restricts "Columns" by (database, table, column) and names the column "Name"; MySqlConnector
			// (as NHibernate calls it) by (catalog, schema, table, column) with COLUMN_NAME. The three-value form is
			// Devart's: it is turned into MySqlConnector's and the result gets the Devart "Name" column too.
			var devartColumns = collectionName == "Columns" && restrictionValues?.Length == 3;
			if (devartColumns)
				restrictionValues = new[] { null, restrictionValues[0], restrictionValues[1], restrictionValues[2] };
			var table = MySqlException.Translate(() => Inner.GetSchema(collectionName, restrictionValues));
			if (devartColumns && !table.Columns.Contains("Name"))
				table.Columns.Add("Name", typeof(string), "COLUMN_NAME");
			return table;
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return new MySqlTransaction(this, MySqlException.Translate(() => Inner.BeginTransaction(isolationLevel)));
		}

		protected override DbCommand CreateDbCommand()
		{
			return new MySqlCommand { Connection = this };
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Inner.Dispose();
			base.Dispose(disposing);
		}
	}
}
