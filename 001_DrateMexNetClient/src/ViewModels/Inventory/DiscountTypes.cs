/*
 * Shows a list of discount types, filtered by the checked addresses and by an active/inactive
 * status pair, and offers create, edit and delete actions. The constructor merges the database
 * reload signal with change notifications from every address and status checkbox. On each signal
 * it reruns LoadData through RxQuery and resets Items with the result. Load fills the address
 * choices before the base load, and OnInitialize sets the three Can flags from the reference-book
 * write permission. Edit and Delete refuse product-of-the-day discounts with a warning, and Delete
 * also refuses active ones and asks for confirmation first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.NHibernate;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class DiscountTypes : SlimScreen, IPrintable
	{
		public DiscountTypes()
		{
			Addresses2.Value = new List<Selectable<Address>>();
			DiscountStatus.Value = new List<Selectable<String>>();
			DisplayName = "Виды скидок";
			TrackDb(typeof(DiscountType));
			DiscountStatus.Value.Add(new Selectable<String>("Активные"));
			DiscountStatus.Value.Add(new Selectable<String>("Не активные"));
			// Because the code subscribes through SelectMany over each list value, replacing
			// Addresses2 (as Load does) also subscribes to the new items' changes. A null list
			// contributes no events.
			DbReloadToken
				.Merge(Addresses2.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<System.ComponentModel.PropertyChangedEventArgs>>()))
				.Merge(DiscountStatus.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<System.ComponentModel.PropertyChangedEventArgs>>()))
				.SelectMany(_ => RxQuery(LoadData))
				.Subscribe(x => Items.Reset(x));
		}
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
		public NotifyValue<IList<Selectable<String>>> DiscountStatus { get; set; }
		public ReactiveCollection<DiscountType> Items { get; private set; }
		public NotifyValue<DiscountType> CurrentItem { get; set; }
		public NotifyValue<bool> CanCreate { get; set; }
		public NotifyValue<bool> CanEdit { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			var hasRight = Login.HasWritePermission(PermissionItem.ReferenceBook);
			CanCreate.Value = CanEdit.Value = CanDelete.Value = hasRight;
		}
		/// <summary>
		/// Загрузка списка адресов для выбора
		/// </summary>
		public override Task Load()
		{
			Addresses2.Value = Addresses.Select(x 
				=> new Selectable<Address>(x)).ToList();
			return base.Load();
		}

		public List<DiscountType> LoadData(IStatelessSession s)
		{
			// Only the ids of checked addresses are kept for the filter below.
			var selectedAddresses = 
				Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
			// Deleted discounts are hidden (DiscountType.Delete).
			IQueryable<DiscountType> query = s.Query<DiscountType>().Where(x => !x.Hidden);
			// Index 0 is "active" and index 1 is "not active", in the order the constructor added
			// them. When both or neither are checked, no status filter applies, so all non-hidden
			// discounts are shown.
			if (DiscountStatus.Value?.Count > 0)
			{
				if (DiscountStatus.Value[0].IsSelected && !DiscountStatus.Value[1].IsSelected)
				{
					query = query.Where(x => x.IsActive);
				}
				if (DiscountStatus.Value[1].IsSelected && !DiscountStatus.Value[0].IsSelected)
				{
					query = query.Where(x => x.IsActive == false);
				}
			}
			// With no address checked, every discount passes. Otherwise, discounts tied to no
			// address are kept together with those of the checked addresses; for example, checking
			// ids 3 and 5 keeps discounts with Address null, 3 or 5.
			if (selectedAddresses.Length > 0)
			{
				query = query.Where(x => x.Address == null // DiscountType for all Addresses
					|| selectedAddresses.Contains(x.Address.Id));
			}
			// Fetch loads Address together with each discount in the same query, and the result is
			// sorted by Name.
			return query.Fetch(x => x.Address).OrderBy(x => x.Name).ToList();
		}

		//Создание скидки
		public void Create()
		{
			// New discounts take Addresses[0] as their address, so with no addresses the action
			// does nothing.
			if (Addresses.Length == 0)
			{
				return;
			}
			var discount = new EditDiscountType(new DiscountType(Addresses[0], Settings.Value.Rounding));
			Shell.Navigate(discount);
		}
		/// <summary>
		/// Предупреждение об удалении/изменении
		/// </summary>
		private string warningProductOfTheDay
		{
			get
			{
				return "Скидка \"" + CurrentItem.Value.Name + "\" создана в Личном Кабинете аптеки, для редактирования/удаления скидки Вам необходимо перейти в Личный Кабинет в раздел "
					+ "\"Справочники – Виды скидок\" и произвести указанные действия";
			}
		}
		//Редактирование скидки
		public void Edit()
		{
			// Permission is checked here directly, in addition to the CanEdit flag.
			if (!CurrentItem.HasValue
				|| !Login.HasWritePermission(PermissionItem.ReferenceBook))
			{
				return;
			}

			if (CurrentItem.Value.DiscountAlgorithmId == DiscountAlgorithmEnum.ProductOfTheDay)
			{
				Manager.Warning(warningProductOfTheDay);
				return;
			}
			Shell.Navigate(new EditDiscountType(CurrentItem.Value.Id));
		}
		//Редактирование скидки при нажатии Enter в таблице
		public void EnterItem()
		{
			Edit();
		}
		public async Task Delete()
		{
			if (!CurrentItem.HasValue)
			{
				return;
			}

			if (CurrentItem.Value.DiscountAlgorithmId == DiscountAlgorithmEnum.ProductOfTheDay)
			{
				Manager.Warning(warningProductOfTheDay);
				return;
			}
			var discount = CurrentItem.Value;
			if (discount.IsActive)
			{
				this.Manager.Warning("Скидка '" + discount.Name + "' активна. Удалять активные скидки недопустимо.");
				return;
			}
			if (!Confirm("Вы действительно хотите удалить скидку '" + discount.Name + "'?"))
			{
				return;
			}
			var discountCards = new List<DiscountCard>();
			var bonusCards = new List<BonusCard>();
			// Cumulative and fixed discounts are checked only for discount cards, and bonus
			// discounts only for bonus cards. Any other algorithm leaves both lists empty and goes
			// straight to deletion.
			if (discount.DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative
				|| discount.DiscountAlgorithmId == DiscountAlgorithmEnum.Fix)
			{
				discountCards = await Session(s => s.Query<DiscountCard>()
					.Where(x => x.DiscountType.Id == discount.Id && x.Hidden == false)
					.ToList());
			}
			if (discount.DiscountAlgorithmId == DiscountAlgorithmEnum.Bonus)
			{
				bonusCards = await Session(s => s.Query<BonusCard>()
					.Where(x => x.DiscountType.Id == discount.Id && x.Hidden == false)
					.ToList());
			}
			if (discountCards.Any() || bonusCards.Any())
			{
				var deleteDiscountType = new DeleteDiscountType(discount.Id);
				// The dialog is awaited, so the deletion below runs only after the dialog closes.
				await Dialog(deleteDiscountType);
			}
			await Session(s =>
			{
				// The discount is reloaded inside the session so that Delete acts on an entity
				// from s. If it no longer exists, nothing is deleted.
				var local = s.Query<DiscountType>().FirstOrDefault(x => x.Id == discount.Id);
				if (local != null)
				{
					local.Delete(s);
				}
			});

			// Selects the row after the deleted one in the current order, or null if the deleted
			// one was last. This is computed before Update runs.
			var nextCurrentItem = Items.SkipWhile(x => x.Id != discount.Id).Skip(1).FirstOrDefault();
			CurrentItem.Value = nextCurrentItem;
			Update();
		}
	}
}
