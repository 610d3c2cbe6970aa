namespace DrateMex.Net.Client.Models
{
	// Drug category of a catalog form, received with the catalog; markups can be set per category.
	public class Category
	{
		public virtual uint Id { get; set; }
		public virtual string Name { get; set; }
	}
}
