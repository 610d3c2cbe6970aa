/*
 * On SQLite, rebuilds GiftCards so that its group foreign key cascades on delete, because SQLite
 * cannot change a constraint in place. Other databases are left alone.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System.Data.Common;
	using System.Linq;
	using DrateMex.Net.Client.Helpers;
	using Dapper;
	using DbMigrations;
	using Config;
	using global::NHibernate.Dialect;
	using global::NHibernate.Dialect.Schema;
	using Common.Tools;
	using global::NHibernate.Cfg;
	using global::NHibernate.Mapping;

	public class FixFKGiftCard : IDataMigration
	{
		public uint ExecuteOrder => 4;

		public void Up(DbConnection connection)
		{
			if (connection.IsSqlite())
			{
				var data = connection.GetSchema("ForeignKeys");
				var giftCardF = data.Select().FirstOrDefault(x => x.ItemArray[5].ToString() == "GiftCards");
				// Row index 5 is compared with GiftCards and index 17 with NO ACTION. A table
				// already rebuilt with CASCADE no longer matches, so the rebuild happens once.
				if (giftCardF != null && giftCardF.ItemArray[17].ToString() == "NO ACTION")
				{
					// The copy goes through a new table. INSERT … SELECT * needs GiftCards to have
					// the same twelve columns, in the same order, as GiftCards_tmp.
					connection.Execute(@"
					CREATE TABLE GiftCards_tmp (
						Id UNIQUEIDENTIFIER NOT NULL
						, GiftCardsGroupId UNIQUEIDENTIFIER
						, Barcode TEXT
						, SalesCheckGuidId UNIQUEIDENTIFIER
						, SaleCheck TEXT
						, SaleDate DATETIME
						, PaymentCheckGuidId UNIQUEIDENTIFIER
						, PaymentCheck TEXT
						, PaymentDate DATETIME
						, PaymentSum NUMERIC DEFAULT 0 NOT NULL
						, IsNew BOOL DEFAULT 0 NOT NULL
						, Hidden BOOL DEFAULT 0 NOT NULL
						, PRIMARY KEY(Id)
						, CONSTRAINT GiftCardsGroupId FOREIGN KEY(GiftCardsGroupId)
							REFERENCES GiftCardsGroups(Id) ON DELETE CASCADE
					);

					INSERT INTO GiftCards_tmp
					SELECT * FROM GiftCards;

					DROP TABLE GiftCards;
					ALTER TABLE GiftCards_tmp RENAME TO GiftCards;");
				}
			}
		}
	}
}
