using Common.NHibernate;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class Stock
	{
		// The reject status as the defect-series grids show it ("Возможно", "Брак"...).
		[Ignore]
		public virtual string RejectStatusName => RejectStatus.GetDescription();
	}
}
