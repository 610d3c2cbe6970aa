namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A migration of the data, run after the schema update has brought the tables to the mapping.
	/// </summary>
	public interface IDataMigration : IMigration
	{
	}
}
