using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Picks the marked line (batch) of a waybill that a scanned SSCC (tertiary package) belongs to.
	/// IsOk stays false unless OK accepts a line.
	/// </summary>
	public class AddShippingPackage : SlimScreen
	{
		private readonly Waybill waybill;

		public AddShippingPackage(Waybill waybill)
		{
			DisplayName = "Выберите партию для SSCC (кода третичной упаковки)";
			this.waybill = waybill;
		}

		public NotifyValue<List<WaybillLine>> Items { get; set; }
		public NotifyValue<WaybillLine> CurrentItem { get; set; }
		public bool IsOk { get; private set; }

		public override async Task Load()
		{
			Items.Value = await Query(s => s.Query<WaybillLine>()
				.Where(x => x.Waybill.Id == waybill.Id && !x.Hidden && x.Gtin != null && x.KatMark != 0)
				.OrderBy(x => x.Product)
				.ToList());
			CurrentItem.Value = Items.Value.FirstOrDefault();
		}

		public void OK()
		{
			if (CurrentItem.Value == null)
				return;
			IsOk = true;
			TryClose();
		}
	}
}
