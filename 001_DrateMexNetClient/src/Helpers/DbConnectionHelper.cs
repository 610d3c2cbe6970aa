using System.Data;
using System.Data.Common;

namespace DrateMex.Net.Client.Helpers
{
	public static class DbConnectionHelper
	{
		public static bool IsSqlite(this DbConnection connection)
		{
			return NHHelper.IsSqlite(connection);
		}

		/// <summary>
		/// Reads the whole result of the query into a table, with the schema (keys included)
		/// the reader reports. The table is named "Table", as DbDataAdapter.Fill names it:
		/// WriteXml needs a name.
		/// </summary>
		public static DataTable Fill(this DbConnection connection, string sql)
		{
			using (var command = connection.CreateCommand()) {
				command.CommandText = sql;
				using (var reader = command.ExecuteReader()) {
					var table = new DataTable("Table");
					table.Load(reader);
					return table;
				}
			}
		}
	}
}
