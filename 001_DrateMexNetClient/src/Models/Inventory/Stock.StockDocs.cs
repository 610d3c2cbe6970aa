using Common.NHibernate;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class Stock
	{
		// The reject status as the defect-series grids show it ("Возможно", "Брак"...).
		[Ignore]
		public virtual string RejectStatusName => RejectStatus.GetDescription();

		// A lot of a rejected series; the lot lists of the till take its legend entry out.
		[Ignore]
		[Style(Description = "Забракованная серия")]
		public virtual bool IsReject => RejectStatus == RejectStatus.Defective;
	}
}
