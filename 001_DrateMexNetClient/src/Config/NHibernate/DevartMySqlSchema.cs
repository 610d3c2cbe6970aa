using System.Data.Common;
using NHibernate.Dialect.Schema;

namespace DrateMex.Net.Client.Config.NHibernate
{
	/// <summary>
	/// Reads the MySQL schema (tables, columns, indexes, foreign keys) over the program's connection.
	/// </summary>
	public class DevartMySqlSchema : MySQLDataBaseSchema
	{
		public DevartMySqlSchema(DbConnection connection)
			: base(connection)
		{
		}
	}
}
