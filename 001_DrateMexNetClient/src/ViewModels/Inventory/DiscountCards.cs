/*
 * Shows a searchable list of discount cards filtered by discount type, with create, edit and
 * delete actions gated by write permission. The constructor merges three triggers (DiscountCard
 * database reloads, a change to any discount-type checkbox, and the active search term), and each
 * one reruns LoadData through RxQuery and pushes the result into Items until the screen's close
 * cancellation fires. Load fills the type filter, and OnInitialize sets the permission flags. Each
 * action ends with Update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using NHibernate;
using NHibernate.Linq;
using static DrateMex.Net.Client.Models.Inventory.DiscountAlgorithmEnum;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class DiscountCards : SlimScreen, IPrintable
	{
		public DiscountCards()
		{
			DiscountTypes.Value = new List<Selectable<DiscountType>>();
			DisplayName = "Дисконтные карты";
			SelectedItems = new List<DiscountCard>();
			SearchBehavior = new SearchBehavior(this, 3);

			TrackDb(typeof(DiscountCard));

			// Each time DiscountTypes is set, the Changed events of its entries are merged in; a
			// null list adds an empty stream.
			DbReloadToken
				.Merge(DiscountTypes
					.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()))
				.Merge(SearchBehavior.ActiveSearchTerm)
				.SelectMany(_ => RxQuery(LoadData))
				.Subscribe(Items, CloseCancellation.Token);
		}

		public NotifyValue<IList<Selectable<DiscountType>>> DiscountTypes { get; set; }
		public NotifyValue<List<DiscountCard>> Items { get; set; }
		public List<DiscountCard> SelectedItems { get; set; }
		public NotifyValue<DiscountCard> CurrentItem { get; set; }
		public SearchBehavior SearchBehavior { get; set; }
		public NotifyValue<bool> CanCreate { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanEdit { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
			CanCreate.Value = CanEdit.Value = canWrite;

			// Delete is enabled only while a row is current and the user has write permission.
			CurrentItem.Subscribe(x => CanDelete.Value = x != null && canWrite);
		}

		public override async Task Load()
		{
			// Only active types with the cumulative or fixed algorithm are offered, sorted by
			// name.
			DiscountTypes.Value = await Query(s => s.Query<DiscountType>()
				.Where(x => x.IsActive &&
					(x.DiscountAlgorithmId == Cumulative || x.DiscountAlgorithmId == Fix))
				.OrderBy(x => x.Name)
				.Select(x => new Selectable<DiscountType>(x))
				.ToList());
		}

		public List<DiscountCard> LoadData(IStatelessSession s)
		{
			var query = s.Query<DiscountCard>()
				.Where(x => !x.Hidden);
			// The type filter applies only when at least one type is unchecked. With three types
			// and two checked, only cards of those two ids remain. If all are checked, or the list
			// is empty, every non-hidden card is returned.
			if (DiscountTypes.Value.Any(x => !x.IsSelected)) {
				var selectedTypes = DiscountTypes.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
				query = query.Where(x => selectedTypes.Contains(x.DiscountType.Id));
			}

			var term = SearchBehavior.ActiveSearchTerm.Value;
			if (!string.IsNullOrEmpty(term))
				query = query.Where(m => m.Barcode.Contains(term) || m.Person.Contains(term));

			// Address and DiscountType are fetched in the same query.
			return query.Fetch(x => x.Address)
				.Fetch(x => x.DiscountType)
				.OrderBy(x => x.Barcode)
				.ToList();
		}

		public async Task Create()
		{
			// New cards are bound to the first address; with no addresses nothing is created.
			if (Addresses.Length == 0)
				return;
			var dialog = new EditDiscountCard(new DiscountCard(Addresses[0]));
			await Dialog(dialog);
			Update();
		}

		public async Task Edit()
		{
			// The permission check repeats here because EnterItem calls Edit directly.
			if (CurrentItem.Value == null || !Login.HasWritePermission(PermissionItem.ReferenceBook))
				return;
			var dialog = new EditDiscountCard(CurrentItem.Value.Id);
			await Dialog(dialog);
			Update();
		}

		public async Task Delete()
		{
			if (!CanDelete) {
				return;
			}

			// Without a multi-selection the current row is added, so SelectedItems itself changes.
			if (!SelectedItems.Any()) {
				SelectedItems.Add(CurrentItem.Value);
			}

			var multiRow = SelectedItems.Count() > 1;
			var confirm = Confirm(multiRow
				? "Удалить выбранные дисконтные карты?"
				: "Удалить выбранную дисконтную карту?");

			if (!confirm) {
				return;
			}

			await Session(s => {
				foreach (var discountCard in SelectedItems) {
					// Cards are hidden rather than removed, and LoadData skips hidden cards.
					discountCard.Hide(s);
				}
			});

			Update();
		}

		public async Task EnterItem()
		{
			await Edit();
		}
	}
}
