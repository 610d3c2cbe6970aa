using Common.NHibernate;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class Stock
	{
		// Set by the screens that list lots: the expiry falls within Settings.JunkPeriod months from now.
		[Ignore]
		[Style("Exp", Description = "Истекающий срок годности")]
		public virtual bool IsInJunkPeriod { get; set; }
	}
}
