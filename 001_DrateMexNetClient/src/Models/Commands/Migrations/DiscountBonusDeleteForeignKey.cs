/*
 * Drops the address foreign keys, and the indexes behind them, from bonus_cards and discountcards.
 * Each key is dropped only when information_schema lists it, so a database without them is
 * untouched.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System.Data.Common;
	using System.Linq;
	using DrateMex.Net.Client.Helpers;
	using Dapper;
	using DbMigrations;

	public class DiscountBonusDeleteForeignKey : ISchemaMigration
	{
		public uint ExecuteOrder => 67;

		public void Up(DbConnection connection)
		{
			// information_schema is MySQL only; SQLite databases are left as they are.
			if (connection.IsSqlite())
				return;

			var bonusConstraint = connection.Query(@"SELECT *
FROM information_schema.KEY_COLUMN_USAGE
WHERE CONSTRAINT_NAME = 'fk_bonus_cards_address_id'");

			// The foreign key is dropped before its index because MySQL refuses to drop an index a
			// foreign key still needs.
			if (bonusConstraint.Any())
				connection.Execute(@"ALTER TABLE data.bonus_cards DROP FOREIGN KEY fk_bonus_cards_address_id;
ALTER TABLE data.bonus_cards DROP INDEX address_id;");

			var discountConstraint = connection.Query(@"SELECT *
FROM information_schema.KEY_COLUMN_USAGE
WHERE CONSTRAINT_NAME = 'fk_discount_cards_address_id'");

			if (discountConstraint.Any())
				connection.Execute(@"ALTER TABLE data.discountcards DROP FOREIGN KEY fk_discount_cards_address_id;
ALTER TABLE data.discountcards DROP INDEX AddressId;");
		}
	}
}
