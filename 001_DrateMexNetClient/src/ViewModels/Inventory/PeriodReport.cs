using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using NHibernate;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// A report over the chosen addresses and a period (ABC, XYZ, discounts): built again shortly after the period,
	/// the ticked addresses or the database change.
	/// </summary>
	public abstract class PeriodReport<TLine> : SlimScreen
	{
		protected PeriodReport(DateTime begin, DateTime end)
		{
			End.Value = end;
			Begin.Value = begin;
			Addresses2.Value = new List<Selectable<Address>>();

			Observable.Merge(DbReloadToken, Begin.Changed(), End.Changed(), Addresses2.FilterChanged())
				.Throttle(Consts.FilterUpdateTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadData, ErrorHanding.Notify))
				.Subscribe(Items, CloseCancellation.Token);
		}

		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
		public NotifyValue<List<TLine>> Items { get; set; }

		public override Task Load()
		{
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			return null;
		}

		public abstract List<TLine> LoadData(IStatelessSession session);
	}
}
