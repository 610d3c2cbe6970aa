using System.Data.Common;
using System.Data.SQLite;

namespace DrateMex.Net.Client
{
	public static class NHHelper
	{
		/// <summary>
		/// True when the connection is the SQLite one, false for the MySQL server.
		/// </summary>
		public static bool IsSqlite(DbConnection connection)
		{
			return connection is SQLiteConnection;
		}
	}
}
