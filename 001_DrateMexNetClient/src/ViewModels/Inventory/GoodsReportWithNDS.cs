/*
 * Builds a goods report screen split by NDS rate, with period, address and rate filters. Changes
 * to the date-filter mode, period, address selection or the DbReloadToken are merged and throttled
 * on the UI scheduler, then run LoadData through RxQuery, whose result fills Items. Items sets
 * CurrentItem, and CurrentItem drives CanShowEnter. Ticking rates in NDSFilter shows or hides the
 * matching grid columns. Load replaces the address list, and that also triggers a reload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Common.Tools;
using NHibernate;
using Address = DrateMex.Net.Client.Models.Address;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public partial class GoodsReportWithNDS : SlimScreen, IPrintable
	{
		public GoodsReportWithNDS()
		{
			// The default period runs from one month ago to today; opened on 15 March, it covers
			// 15 February to 15 March.
			Begin.Value = DateTime.Today.AddMonths(-1);
			End.Value = DateTime.Today;
			// Starts empty so the address subscription below sees a list until Load replaces it.
			Addresses2.Value = new List<Selectable<Address>>();
			NDSFilter.Value = SelectableHelper.FromEnum<NDS>();
			FilterDate.Value = DateFilter.DateDoc;

			DisplayName = "Товарный отчет НДС";

			// Throttle folds a burst of filter edits within the timeout into a single load. The
			// Addresses2 branch re-subscribes to every item's change events each time a new list
			// is assigned.
			Observable.Merge<object>(DbReloadToken, FilterDate.Changed())
				.Merge(Begin.Changed())
				.Merge(End.Changed())
				.Merge(Addresses2.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()))
				.Throttle(Consts.FilterUpdateTimeout, UiScheduler)
				.SelectMany(_ => {
#pragma warning disable 4014
					return RxQuery(IsAsyncOperationInProgress, LoadData, ErrorHanding.Notify);
#pragma warning restore 4014
				})
				.Subscribe(Items);

			// Fires whenever any NDSFilter item changes, such as a rate being ticked or unticked.
			NDSFilter
				.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>())
				.Subscribe(_ => {
					//отключаем колонки в зависимости от режима отчетов
					var grid = GetControls(GetView()).First();
					// The factor converts star units to pixels: a 2* column that is 300px wide
					// gives 150px per star.
					var dynamic = grid.Columns.First(c => c.Width.UnitType == DataGridLengthUnitType.Star);
					var factor = dynamic.ActualWidth / dynamic.Width.Value;

					var settings = grid.Columns.Select((c, i) => new ColumnSettings(grid, c, i))
						.ToList();
					// First throws if no filter item carries this description, so item names must
					// match the enum descriptions exactly.
					if (NDSFilter.Value.First(x => x.Name == NDS.WithOutNDS.GetDescription()).IsSelected)
						settings.Where(x => x.Name.EndsWith("НДС-0")).ToList().ForEach(x => x.IsVisible = true);
					else
						settings.Where(x => x.Name.EndsWith("НДС-0")).ToList().ForEach(x => x.IsVisible = false);

					if (NDSFilter.Value.First(x => x.Name == NDS.NDS10.GetDescription()).IsSelected)
						settings.Where(x => x.Name.EndsWith("НДС-10")).ToList().ForEach(x => x.IsVisible = true);
					else
						settings.Where(x => x.Name.EndsWith("НДС-10")).ToList().ForEach(x => x.IsVisible = false);

					if (NDSFilter.Value.First(x => x.Name == NDS.NDS20.GetDescription()).IsSelected)
						settings.Where(x => x.Name.EndsWith("НДС-20")).ToList().ForEach(x => x.IsVisible = true);
					else
						settings.Where(x => x.Name.EndsWith("НДС-20")).ToList().ForEach(x => x.IsVisible = false);

					// Total toggles every column not tied to a rate. Columns ending in "Документ"
					// are left as they are.
					if (NDSFilter.Value.First(x => x.Name == NDS.Total.GetDescription()).IsSelected)
						settings
							.Where(x => !x.Name.EndsWith("НДС-0") && !x.Name.EndsWith("НДС-10") &&
								!x.Name.EndsWith("НДС-20") && !x.Name.EndsWith("Документ"))
							.ToList()
							.ForEach(x => x.IsVisible = true);
					else
						settings
							.Where(x => !x.Name.EndsWith("НДС-0") && !x.Name.EndsWith("НДС-10") &&
								!x.Name.EndsWith("НДС-20") && !x.Name.EndsWith("Документ"))
							.ToList()
							.ForEach(x => x.IsVisible = false);

					// Only changed columns are rewritten. Pixel widths are turned back into star
					// units, so 300px with factor 150 gives 2*.
					settings.Where(c => c.IsDirty).Each(c => {
						c.Width = new DataGridLength(c.PixelWidth / factor, DataGridLengthUnitType.Star);
						c.Restore(grid, grid.Columns);
					});
				});

			// After each reload the first row becomes current, or null if the report is empty.
			Items.Subscribe(_ => CurrentItem.Value = Items.Value?.FirstOrDefault());
			// Enter is allowed only when the current row is a document.
			CurrentItem.Select(x => x?.IsDocument == true).Subscribe(CanShowEnter);
		}

		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
		public NotifyValue<IList<Selectable<NDS>>> NDSFilter { get; set; }
		public NotifyValue<DateFilter> FilterDate { get; set; }

		public NotifyValue<List<GoodsReporWithNDSLine>> Items { get; set; }

		//выделенная в данный момент строка
		public NotifyValue<GoodsReporWithNDSLine> CurrentItem { get; set; }
		public NotifyValue<bool> CanShowEnter { get; set; }

		public GoodsReporWithNDSLine BeginGoodsReportLine { get; set; }
		public GoodsReporWithNDSLine InGoodsReportLine { get; set; }
		public GoodsReporWithNDSLine OutGoodsReportLine { get; set; }
		public GoodsReporWithNDSLine EndGoodsReportLine { get; set; }

		public override Task Load()
		{
			// Assigning a new list re-subscribes to address changes, and the change itself queues
			// a reload.
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();

			return base.Load();
		}
	}
}
