namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// A line of a write-off: goods of a lot held in reserve until the write-off is posted.
	/// </summary>
	public partial class WriteoffLine : BaseLine, Print.IWriteoffActLine
	{
		protected WriteoffLine()
		{
		}

		public virtual WriteoffDoc Doc { get; set; }
		public new virtual Stock Stock { get; set; }
		public virtual decimal? SupplierSum => SupplierCost * Quantity;
		public virtual decimal? SupplierSumWithoutNds => SupplierCostWithoutNds * Quantity;
		public virtual decimal? RetailSum => RetailCost * Quantity;
		public virtual decimal WriteoffActQuantity => Quantity;
		public virtual decimal? WriteoffActRetailSum => RetailSum;
		public override BaseDoc Owner => Doc;
		public override Stock GetStock() => Stock;
	}
}
