namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Trade name shared by the catalog forms of a drug.
	/// </summary>
	public class CatalogName
	{
		public virtual uint Id { get; set; }
		public virtual string Name { get; set; }
		public virtual uint? DescriptionId { get; set; }
		public virtual Models.Mnn Mnn { get; set; }
		public virtual bool IsNew { get; set; }

		public override string ToString() => Name;
	}
}
