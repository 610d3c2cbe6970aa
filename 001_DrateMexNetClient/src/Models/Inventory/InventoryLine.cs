namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// Surplus goods found at the address: posting adds Quantity to the lot.
	/// </summary>
	public class InventoryLine : BaseLine
	{
		protected InventoryLine()
		{
		}

		public virtual InventoryDoc Doc { get; set; }
		public new virtual Stock Stock { get; set; }
		public virtual decimal? SupplierSum => SupplierCost * Quantity;
		public virtual decimal? RetailSum => RetailCost * Quantity;
		public override BaseDoc Owner => Doc;
		public override Stock GetStock() => Stock;
	}
}
