using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Dialogs;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Visible bonus cards of the active bonus discount types, filtered by type and by a search on
	/// the number, holder or phone; create, edit and hide need write permission on reference books.
	/// </summary>
	public class BonusCards : SlimScreen
	{
		public BonusCards()
		{
			DiscountTypes.Value = new List<Selectable<DiscountType>>();
			DisplayName = "Бонусные карты";

			TrackDb(typeof(BonusCard));

			DbReloadToken
				.Merge(DiscountTypes
					.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()))
				.Merge(SearchText.Throttle(TimeSpan.FromMilliseconds(300), UiScheduler))
				.SelectMany(_ => RxQuery(LoadData))
				.Subscribe(Items, CloseCancellation.Token);
		}

		public NotifyValue<IList<Selectable<DiscountType>>> DiscountTypes { get; set; }
		public NotifyValue<string> SearchText { get; set; }
		public NotifyValue<List<BonusCard>> Items { get; set; }
		public NotifyValue<BonusCard> CurrentItem { get; set; }
		public NotifyValue<bool> CanCreate { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanEdit { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
			CanCreate.Value = canWrite;
			CurrentItem.Subscribe(x => CanDelete.Value = CanEdit.Value = x != null && canWrite);
		}

		public override async Task Load()
		{
			DiscountTypes.Value = await Query(s => s.Query<DiscountType>()
				.Where(x => x.IsActive && x.DiscountAlgorithmId == DiscountAlgorithmEnum.Bonus)
				.OrderBy(x => x.Name)
				.Select(x => new Selectable<DiscountType>(x))
				.ToList());
		}

		public List<BonusCard> LoadData(IStatelessSession s)
		{
			var query = s.Query<BonusCard>().Where(x => !x.Hidden);
			// As for discount cards, the type filter applies only when some type is unticked.
			if (DiscountTypes.Value.Any(x => !x.IsSelected)) {
				var selectedTypes = DiscountTypes.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
				query = query.Where(x => selectedTypes.Contains(x.DiscountType.Id));
			}

			var term = SearchText.Value;
			if (!string.IsNullOrEmpty(term))
				query = query.Where(x => x.Barcode.Contains(term) || x.Person.Contains(term) || x.Phone.Contains(term));

			return query.Fetch(x => x.Address)
				.Fetch(x => x.DiscountType)
				.OrderBy(x => x.Barcode)
				.ToList();
		}

		// The grid passes its current row here (null when the selection is cleared).
		public void SelectionChanged(object item)
		{
			CurrentItem.Value = item as BonusCard;
		}

		public async Task Create()
		{
			if (!CanCreate || Addresses.Length == 0)
				return;
			await Dialog(new EditBonusCard(new BonusCard(Addresses[0])));
			Update();
		}

		public async Task Edit()
		{
			if (CurrentItem.Value == null || !Login.HasWritePermission(PermissionItem.ReferenceBook))
				return;
			await Dialog(new EditBonusCard(CurrentItem.Value.Id));
			Update();
		}

		public async Task Delete()
		{
			if (!CanDelete || CurrentItem.Value == null)
				return;
			if (!Confirm("Удалить выбранную бонусную карту?"))
				return;
			var card = CurrentItem.Value;
			// Cards are hidden, not removed: their history stays with the checks.
			await Session(s => card.Hide(s));
			Update();
		}

		public Task EnterItem()
		{
			return Edit();
		}
	}
}
