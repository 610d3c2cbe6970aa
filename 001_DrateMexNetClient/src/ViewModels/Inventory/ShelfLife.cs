using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Shelf-life report: the lots on hand at the chosen addresses whose expiry falls in the period, those
	/// already expired and those not yet as ticked, by expiry (the view groups them by month). The current
	/// lot can be repriced by a reassessment document.
	/// </summary>
	public class ShelfLife : SlimScreen
	{
		public ShelfLife()
		{
			DisplayName = "Отчет по срокам годности";
			Begin.Value = DateTime.Today.AddMonths(-1);
			End.Value = DateTime.Today.AddMonths(6);
			IsNotOverdue.Value = true;
			IsOverdue.Value = true;
			Addresses2.Value = new List<Selectable<Address>>();
			TrackDb(typeof(Stock));

			Observable.Merge(DbReloadToken, Begin.Changed(), End.Changed(), IsOverdue.Changed(), IsNotOverdue.Changed(),
					Addresses2.FilterChanged())
				.Throttle(Consts.FilterUpdateTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadData, ErrorHanding.Notify))
				.Subscribe(Items, CloseCancellation.Token);
		}

		public NotifyValue<bool> IsNotOverdue { get; set; }
		public NotifyValue<bool> IsOverdue { get; set; }
		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
		public NotifyValue<List<Stock>> Items { get; set; }
		public NotifyValue<Stock> CurrentItem { get; set; }
		public NotifyValue<bool> CanReassessment { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			var canWrite = Login?.HasWritePermission(PermissionItem.ReassessmentDoc) ?? false;
			CurrentItem.Select(x => x != null && x.Quantity > 0 && x.Status == StockStatus.Available && canWrite)
				.Subscribe(CanReassessment);
		}

		public override Task Load()
		{
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			return null;
		}

		public List<Stock> LoadData(IStatelessSession session)
		{
			var addressIds = Addresses2.GetValues().Select(x => x.Id).ToArray();
			if (addressIds.Length == 0 || !IsOverdue.Value && !IsNotOverdue.Value)
				return new List<Stock>();
			var begin = Begin.Value.Date;
			var end = End.Value.Date.AddDays(1);
			var today = DateTime.Today;
			var query = session.Query<Stock>()
				.Where(x => x.Status == StockStatus.Available && x.Quantity > 0
					&& x.Exp >= begin && x.Exp < end && addressIds.Contains(x.Address.Id));
			if (!IsOverdue.Value)
				query = query.Where(x => x.Exp >= today);
			if (!IsNotOverdue.Value)
				query = query.Where(x => x.Exp < today);
			var items = query.Fetch(x => x.Address)
				.OrderBy(x => x.Exp)
				.ThenBy(x => x.Product)
				.ToList();
			foreach (var item in items.Where(x => x.AddressName == null))
				item.AddressName = item.Address?.Name;
			return items;
		}

		/// <summary>
		/// The new price of the current lot is asked, a reassessment document of the lot's address is created
		/// with it and opened.
		/// </summary>
		public async Task Reassessment()
		{
			if (!CanReassessment)
				return;
			await ReassessStock(CurrentItem.Value);
		}
	}
}
