/*
 * On MySQL only, rebuilds the discount_bonuses id as a CHAR(36) primary key filled with new UUIDs,
 * unless the id column already has a maximum length of 36.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System.Data.Common;
	using System.Linq;
	using DrateMex.Net.Client.Helpers;
	using Dapper;
	using DbMigrations;

	public class DiscountBonusCorrectGuid : ISchemaMigration
	{
		public uint ExecuteOrder => 32;

		public void Up(DbConnection connection)
		{
			if (connection.IsSqlite())
				return;

			var result = connection.Query<uint>(@"SELECT c.CHARACTER_MAXIMUM_LENGTH
  FROM information_schema.COLUMNS c
  WHERE c.TABLE_NAME LIKE 'Discount_Bonuses'
  AND c.COLUMN_NAME LIKE 'id'")
				.FirstOrDefault();

			// If no such column is found, FirstOrDefault yields 0 and the rebuild still runs.
			// Every existing id is then replaced.
			if (result == 36)
				return;

			connection.Execute(@"ALTER TABLE discount_bonuses DROP PRIMARY KEY;
ALTER TABLE discount_bonuses CHANGE COLUMN id id CHAR(36) NOT NULL;
UPDATE discount_bonuses
set id = UUID();
ALTER TABLE discount_bonuses ADD PRIMARY KEY (id);");
		}
	}
}
