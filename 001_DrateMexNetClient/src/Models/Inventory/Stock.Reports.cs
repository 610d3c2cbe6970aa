using Common.NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class Stock
	{
		// The month of the expiry, as the shelf-life report groups the lots, e.g. "Март 2024".
		[Ignore]
		public virtual string PeriodMonth => Exp?.ToString("MMMM yyyy");
	}
}
