using Dapper.Contrib.Extensions;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// The record of an applied migration: the full name of its class.
	/// </summary>
	[Table("SchemaMigrations")]
	public class SchemaMigration
	{
		public SchemaMigration()
		{
		}

		public SchemaMigration(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
	}
}
