using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Dialogs;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// The lots in stock whose series the marking system halted (reject status "possibly" or "defective"); entering
	/// one opens it to confirm or lift the reject.
	/// </summary>
	public class CheckDefectSeries : SlimScreen
	{
		public CheckDefectSeries()
		{
			DisplayName = "Проверка забракованных серий";
			TrackDb(typeof(Stock));
			DbReloadToken.SelectMany(_ => RxQuery(LoadItems)).Subscribe(Items, CloseCancellation.Token);
		}

		public NotifyValue<List<Stock>> Items { get; set; }
		public NotifyValue<Stock> CurrentItem { get; set; }

		public List<Stock> LoadItems(IStatelessSession s)
		{
			var addressIds = Addresses.Select(x => x.Id).ToArray();
			return s.Query<Stock>()
				.Where(x => (x.RejectStatus == RejectStatus.Perhaps || x.RejectStatus == RejectStatus.Defective)
					&& x.Quantity > 0 && addressIds.Contains(x.Address.Id))
				.OrderBy(x => x.Product)
				.ToList();
		}

		public async Task EnterItem()
		{
			if (CurrentItem.Value == null)
				return;
			await Dialog(new EditDefectSeries(CurrentItem.Value.Id), false, true);
			Update();
		}
	}
}
