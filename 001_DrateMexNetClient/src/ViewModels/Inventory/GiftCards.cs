/*
 * Lists gift card groups and the cards of the selected group, and lets the user create, edit, post
 * or delete groups. The group list is refilled from LoadData each time DbReloadToken emits.
 * Selecting a group in CurrentItem queries its cards into Lines and recomputes the command flags
 * from the group's status and the reference-book write permission. Delete and Post reload the
 * group by id inside a session, call its own Delete or Post, then refresh the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using Caliburn.Micro;
using DynamicData;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	// Подарочные сертификаты
	public class GiftCards : SlimScreen, IPrintable
	{
		public GiftCards()
		{
			DisplayName = "Подарочные сертификаты/карты";
			TrackDb(typeof(GiftCardsGroup));

			// Each reload signal runs LoadData and pushes the resulting list into Items; the
			// subscription ends when CloseCancellation is cancelled.
			DbReloadToken
				.SelectMany(_ => RxQuery(LoadData))
				.Subscribe(Items, CloseCancellation.Token);

			EditText.Value = "Редактировать";
		}

		public NotifyValue<List<GiftCardsGroup>> Items { get; set; }
		public NotifyValue<GiftCardsGroup> CurrentItem { get; set; }
		public NotifyValue<bool> CanCreate { get; set; }
		public NotifyValue<bool> CanDelete { get; set; }
		public NotifyValue<bool> CanPost { get; set; }
		public NotifyValue<bool> CanEdit { get; set; }
		public NotifyValue<string> EditText { get; set; }

		public NotifyValue<List<GiftCard>> Lines { get; set; }
		public NotifyValue<GiftCard> CurrentLine { get; set; }


		protected override void OnInitialize()
		{
			base.OnInitialize();

			// Permission is read once here, so the flags computed below do not follow a later
			// change of rights.
			var canWrite = Login.HasWritePermission(PermissionItem.ReferenceBook);
			CanCreate.Value = canWrite;

			CurrentItem.Subscribe(_ => {
				CanEdit.Value = CurrentItem.HasValue && canWrite;
				if (!CurrentItem.HasValue)
					return;

				// A new query starts on every selection; LoadGiftCards reads CurrentItem itself
				// when it runs.
				RxQuery(LoadGiftCards)
					.Subscribe(Lines);

				// Posting and deletion are allowed only while the group is still Opened.
				CanPost.Value = (CurrentItem.Value.Status == DocStatus.Opened) && canWrite;
				CanDelete.Value = (CurrentItem.Value.Status == DocStatus.Opened) && canWrite;
				// The label depends on the numeric status being 0, not on the DocStatus name.
				EditText.Value = ((int)CurrentItem.Value.Status == 0) ? "Редактировать" : "Просмотреть";
			});
		}

		public List<GiftCard> LoadGiftCards(IStatelessSession s)
		{
			if (!CurrentItem.HasValue)
				return new List<GiftCard>();
			// A stateless session cannot lazy-load, so the checks and their addresses are fetched
			// eagerly; cards are ordered by barcode.
			var items = s.Query<GiftCard>()
				.Where(x => x.GiftCardsGroup.Id == CurrentItem.Value.Id)
				.Fetch(x => x.CheckPayment)
				.ThenFetch(x => x.Address)
				.Fetch(x => x.CheckSale)
				.ThenFetch(x => x.Address)
				.OrderBy(x => x.Barcode)
				.ToList();

			return items;
		}

		public List<GiftCardsGroup> LoadData(IStatelessSession s)
		{
			var items = s.Query<GiftCardsGroup>()
				.OrderBy(x => x.Name)
				.ToList();
			return items;
		}

		public IResult Create()
		{
			// The new group starts with an empty name, and this method saves nothing.
			var doc = new GiftCardsGroup("");
			var newItem = new EditGiftCards(doc);
			Shell.Navigate(newItem);
			return null;
		}

		public async Task Delete()
		{
			if (!CanDelete || !CurrentItem.HasValue)
				return;
			if (!Confirm("Удалить выбранную группу сертификатов/карт?"))
				return;
			// The group is loaded again by id so Delete works on an entity of this session.
			await Session(s => {
				s.Query<GiftCardsGroup>().First(x => x.Id == CurrentItem.Value.Id).Delete(s);
			});

			Update();
		}

		public void Edit()
		{
			EnterItem();
		}

		public async Task Post()
		{
			if (CurrentItem.Value == null)
				return;

			if (!Confirm("Провести выбранную группу сертификатов/карт?"))
				return;

			await Session(s => {
				s.Query<GiftCardsGroup>().First(x => x.Id == CurrentItem.Value.Id).Post(s);
			});

			Update();
			// Unlike Delete, this also announces a GiftCardsGroup change beyond this screen.
			NotifyDbChanged(typeof(GiftCardsGroup));
		}

		public void EnterItem()
		{
			// Edit delegates here, so both paths need a selection and write permission, even when
			// EditText shows the view label.
			if (CurrentItem.Value == null || !Login.HasWritePermission(PermissionItem.ReferenceBook))
				return;
			var editCard = new EditGiftCards(CurrentItem.Value.Id);
			Shell.Navigate(editCard);
		}
	}
}
