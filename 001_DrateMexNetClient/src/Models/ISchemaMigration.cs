namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// A migration that reshapes the tables before the schema update compares them with the mapping.
	/// </summary>
	public interface ISchemaMigration : IMigration
	{
	}
}
