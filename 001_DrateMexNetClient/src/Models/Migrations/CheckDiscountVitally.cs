/*
 * Sets discount_vitally on checks after 2020-04-01 that have a discount type. Types with algorithm
 * 1 that don't ignore vitally important goods take Discont, others take the type's
 * vitally-important value, and a NULL result becomes 0.
 */
using DrateMex.Net.Client.Models.Commands;
using Dapper;
using System.Data.Common;
using System.Linq;

namespace DrateMex.Net.Client.Models.Migrations
{
	public class CheckDiscountVitally : IDataMigration
	{
		public uint ExecuteOrder { get { return 42; } }

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
update checks
set discount_vitally = ifnull((select case when d.DiscountAlgorithmId = 1 and d.IgnoreVitallyImportant = 0 then Discont else d.discount_value_vitally_important end
	from discounttypes d where d.Id = DiscountTypeId limit 1), 0)
where Date > '2020-04-01' and DiscountTypeId is not null;");
		}
	}
}
