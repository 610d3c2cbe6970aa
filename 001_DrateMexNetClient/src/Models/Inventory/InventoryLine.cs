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

		// A surplus of the lot: the line carries the lot's goods and prices.
		public InventoryLine(InventoryDoc doc, Stock stock, decimal quantity)
		{
			Stock.Copy(stock, this);
			Doc = doc;
			Stock = stock;
			Quantity = quantity;
		}

		public virtual InventoryDoc Doc { get; set; }
		public new virtual Stock Stock { get; set; }
		public virtual decimal? SupplierSum => SupplierCost * Quantity;
		public virtual decimal? RetailSum => RetailCost * Quantity;
		public override BaseDoc Owner => Doc;
		public override Stock GetStock() => Stock;
	}
}
