using Dapper;
using DbMigrations;
using System.Linq;
using System.Data.Common;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	public class FixFKSentOrder : IDataMigration
	{
		public uint ExecuteOrder => 45;

		public void Up(DbConnection connection)
		{
			// information_schema and the schema-qualified ALTER TABLE are MySQL only.
			if (NHHelper.IsSqlite(connection))
				return;

			// Removes lines whose parent order no longer exists, for both sent and deleted orders,
			// before the keys that such lines would block are added.
			connection.Execute(@"DELETE FROM data.sentorderlines
					WHERE OrderId NOT IN (SELECT ID FROM sentorders);

					DELETE FROM data.deletedorderlines
					WHERE OrderId NOT IN (SELECT ID FROM deletedorders);");

			var constraint = connection.Query(@"SELECT 1
				FROM information_schema.REFERENTIAL_CONSTRAINTS
				WHERE CONSTRAINT_SCHEMA = 'data'
				AND REFERENCED_TABLE_NAME = 'sentorders'
				AND CONSTRAINT_NAME = 'fk_sendorder_sendorderlines'");
			// Each key is added only when information_schema does not list it, so a rerun never
			// adds a second one.
			if (constraint == null || !constraint.Any())
				connection.Execute(@"ALTER TABLE data.sentorderlines
					ADD CONSTRAINT fk_sendorder_sendorderlines FOREIGN KEY (OrderId)
					REFERENCES data.sentorders (Id) ON DELETE CASCADE;");

			constraint = connection.Query(@"SELECT 1
				FROM information_schema.REFERENTIAL_CONSTRAINTS
				WHERE CONSTRAINT_SCHEMA = 'data'
				AND REFERENCED_TABLE_NAME = 'deletedorders'
				AND CONSTRAINT_NAME = 'fk_deleteorder_deleteorderlines'");
			if (constraint == null || !constraint.Any())
				connection.Execute(@"ALTER TABLE data.deletedorderlines
					ADD CONSTRAINT fk_deleteorder_deleteorderlines FOREIGN KEY (OrderId)
					REFERENCES data.deletedorders (Id) ON DELETE CASCADE;");
		}
	}
}
