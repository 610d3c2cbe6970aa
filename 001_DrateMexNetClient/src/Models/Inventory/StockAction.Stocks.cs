using System;
using Common.NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	// The ledger row as the stock card shows it: the document, who wrote it, the signed quantity and the sums.
	public partial class StockAction
	{
		[Ignore]
		public virtual string Document => $"{DisplayDoc} № {NumberDoc}";
		[Ignore]
		public virtual DateTime DocumentDate => DateDoc;
		// Filled by the screen from the users it knows.
		[Ignore]
		public virtual string UserName { get; set; }
		// Goods leaving the lot are shown negative; units of an opened pack as parts of the pack.
		[Ignore]
		public virtual decimal SignedQuantity => TypeChange == ActionTypeChange.Dec ? -Quantity : Quantity;
		[Ignore]
		public virtual string DisplayQuantity => Multiplicity > 1
			? $"{SignedQuantity:0.###}/{Multiplicity}"
			: SignedQuantity.ToString("0.###");
		[Ignore]
		public virtual decimal? RetailSumm => RetailCost * SignedQuantity;
	}
}
