/*
 * Data migration, order 7, that runs only if PriceTags has an AddressId column. It names unnamed
 * price tags after their Id and links custom PriceTagSettings to the price tag of the same
 * address. It then names unnamed racking map tags and stores a racking map tag id in Settings.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System.Data;
	using System.Data.Common;
	using System.Linq;
	using Dapper;
	using Common.Tools;

	public class PriceTag : IDataMigration
	{
		public uint ExecuteOrder => 7;

		public void Up(DbConnection connection)
		{
			var schema = connection.GetSchema("Columns", new string[] { connection.Database, "PriceTags", null });
			// Looks through the column rows of the schema table for one whose Name matches
			// "AddressId".
			if (schema.Rows.Cast<DataRow>().All(x => !x["Name"].ToString().Match("AddressId")))
				return;

			// Example: an unnamed price tag with Id 3 is named "Ценник 3".
			connection.Execute(@"
update PriceTags
set Name = concat('Ценник ', Id)
where Name is null and TagType = @type;

update PriceTagSettings p
	join PriceTags t on t.AddressId = p.AddressId
set p.TemplateId = t.Id
where p.Type = @templateType and t.TagType = @type;
", new { type = TagType.PriceTag, templateType = PriceTagType.Custom });

			// MySQL multi-table update. Every Settings row is paired with each racking map tag,
			// because there is no join condition besides TagType.
			connection.Execute(@"
update PriceTags
set Name = 'Стелажная карта'
where Name is null and TagType = @type;

update (Settings s, PriceTags t)
set s.RackingMapTemplateId = t.Id
where TagType = @type", new { type = TagType.RackingMap });
		}
	}
}
