namespace DrateMex.Net.Client.Models.Inventory
{
	/// <summary>
	/// Goods moved between two addresses: reserved on the source lot until posting; DstStock is
	/// the lot they become at the target address.
	/// </summary>
	public class DisplacementLine : BaseLine
	{
		protected DisplacementLine()
		{
		}

		public virtual DisplacementDoc Doc { get; set; }
		public virtual Stock SrcStock { get; set; }
		public virtual Stock DstStock { get; set; }
		public virtual string Unit { get; set; }
		public virtual decimal SupplierSum => (SupplierCost ?? 0) * Quantity;
		public virtual decimal SupplierSumWithoutNds => (SupplierCostWithoutNds ?? 0) * Quantity;
		public virtual decimal RetailSum => (RetailCost ?? 0) * Quantity;
		public override BaseDoc Owner => Doc;
		public override Stock GetStock() => SrcStock;
	}
}
