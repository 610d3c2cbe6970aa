/*
 * Flags every CustomSynonyms row as new. It then replaces each ProductId without a hyphen with the
 * GuidId of the joined product; ids that already contain a hyphen are kept.
 */
using System.Data.Common;
using Dapper;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	public class UpdateCustomSynonym : IDataMigration
	{
		public uint ExecuteOrder => 14;

		public void Up(DbConnection connection)
		{
			connection.Execute(@"
update CustomSynonyms s
set IsNew = 1;

update CustomSynonyms s
	join Products p on p.Id = s.ProductId
set s.ProductId = p.GuidId
where s.ProductId not like '%-%';");
		}
	}
}
