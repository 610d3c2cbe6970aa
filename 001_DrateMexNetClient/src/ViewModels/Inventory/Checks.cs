/*
 * Builds the check journal from one throttled pipeline set up in OnInitialize. Changes to the
 * address filter, the dates or the report type, plus database reloads, run Load(session), which
 * returns the rows and the totals row together. Each change of the current row loads that check's
 * lines. The public Load hands the current addresses to the address selector before the base load
 * runs. The doctor constructor keeps the normal setup but replaces the title and period, and
 * Load(session) then narrows the query to that doctor's addresses and doctor. A scanned marking
 * code opens the checks that contain it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// The check journal: the checks of a period and addresses, one row per check (detailed) or per day (total),
	/// with a totals row; the lines of the chosen check below. Opened from the doctor report it shows that doctor's
	/// checks.
	/// </summary>
	public class Checks : SlimScreen, IBarcodeAware
	{
		/// <summary>
		/// A nullable struct: null when the journal is opened normally, and Load(session) then
		/// applies no doctor filters.
		/// </summary>
		private readonly DoctorChecksSelector? doctor;

		public Checks()
		{
			DisplayName = "Чеки";
			AddressSelector = new AddressesFilterSaveState(this);
			Begin.Value = DateTime.Today;
			End.Value = DateTime.Today;
		}

		public Checks(DoctorChecksSelector selector)
			: this()
		{
			doctor = selector;
			DisplayName = $"Чеки врача {selector.current?.DoctorName}";
			Begin.Value = selector.start;
			End.Value = selector.end;
		}

		public AddressesFilterSaveState AddressSelector { get; }
		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<ChecksReportType> ReportType { get; set; }
		public NotifyValue<List<CheckRow>> Items { get; set; }
		public NotifyValue<CheckRow> CurrentItem { get; set; }
		public NotifyValue<List<CheckRow>> Total { get; set; }
		public NotifyValue<IList<CheckLine>> Lines { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			TrackDb(typeof(Check));

			// Each filter stream is cast to object so the different value types can merge into one
			// trigger stream.
			Observable.Merge(AddressSelector.GetChanges(),
					Begin.Select(x => (object)x),
					End.Select(x => (object)x),
					ReportType.Select(x => (object)x))
				.Throttle(Consts.FilterUpdateTimeout, UiScheduler)
				.Merge(DbReloadToken)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, Load, ErrorHanding.None))
				.Subscribe(x => {
					Items.Value = x.Item1;
					// A one-element list lets the totals row bind like a grid of its own.
					Total.Value = new List<CheckRow> { x.Item2 };
				});

			CurrentItem
				.SelectMany(x => RxQuery(s => x?.Check == null
					? (IList<CheckLine>)new List<CheckLine>()
					: s.Query<CheckLine>().Where(y => y.Doc.Id == x.Check.Id).ToList()))
				.Subscribe(Lines);
		}

		public override System.Threading.Tasks.Task Load()
		{
			AddressSelector.SetSource(Addresses);
			return base.Load();
		}

		/// <summary>
		/// The rows of the report type and the totals row (returns subtracted).
		/// </summary>
		private Tuple<List<CheckRow>, CheckRow> Load(IStatelessSession s)
		{
			// End is a date at midnight: the whole end day is included.
			var end = End.Value.Date.AddDays(1);
			var query = Check.Query(s)
				.Where(x => x.Date >= Begin.Value.Date && x.Date < end);
			// When the doctor's selector has an address list, its selected items replace the
			// screen's address filter. A null result adds no address condition at all.
			var addresses = doctor?.addresses?.Where(x => x.IsSelected).Select(x => x.Item).ToArray()
				?? AddressSelector.GetFilter();
			if (addresses != null)
				query = query.Where(x => addresses.Contains(x.Address));
			if (doctor?.current != null) {
				// The id is copied into a local so the query captures a plain value, not the
				// struct.
				var doctorId = doctor.Value.current.DoctorId;
				query = query.Where(x => x.Doctor.Id == doctorId);
			}
			var checks = query.OrderBy(x => x.Date).Fetch(x => x.Address).ToList();
			var total = new CheckRow(checks);

			// In the total report the checks are grouped by calendar day, and the recipe columns
			// stay unfilled.
			if (ReportType.Value == ChecksReportType.Total)
				return Tuple.Create(checks.GroupBy(x => x.Date.Date)
					.Select(x => new CheckRow(x.Key, x.ToList()))
					.ToList(), total);

			var ids = checks.Select(x => x.Id).ToArray();
			// Only the first recipe per check is kept, so a check with recipes on several lines
			// shows one of them.
			var recipes = s.Query<CheckRecipe>().Where(x => ids.Contains(x.CheckGuidId)).ToList()
				.GroupBy(x => x.CheckGuidId)
				.ToDictionary(x => x.Key, x => x.First());
			return Tuple.Create(checks.Select(x => {
				var row = new CheckRow(x);
				if (recipes.TryGetValue(x.Id, out var recipe)) {
					row.RecipeSeries = recipe.Series;
					row.RecipeNumber = recipe.Number;
					row.RecipeDate = recipe.Date.ToShortDateString();
				}
				return row;
			}).ToList(), total);
		}

		public void EnterItem()
		{
			if (CurrentItem.Value?.Check == null)
				return;
			Shell.Navigate(new CheckDetails(CurrentItem.Value.Check.Id));
		}

		public void BarcodeScanned(string barcode) => FindSgtin(barcode).ProcessResult();

		// A scanned marking code lists the checks that sold it.
		public async System.Threading.Tasks.Task FindSgtin(string barcode)
		{
			var lines = await Query(s => s.Query<CheckLineSgtin>().Where(x => x.Sgtin == barcode).ToArray());
			// No matching line raises an EndUserException, and no navigation happens.
			if (lines.Length == 0)
				throw new EndUserException($"КИЗ '{barcode}' не найден в чеках");
			Shell.Navigate(new CheckSgtinSearch(lines, barcode));
		}
	}
}
