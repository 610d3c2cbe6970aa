/*
 * Loads a gift card group and its numbers, lets the user add numbers by typing or scanning and
 * remove unsold ones, and writes everything in one session on Save. Lines holds the numbers on
 * screen. Removed numbers that already have an id wait in the deleted list until Save deletes
 * them, and new ones are known by an empty Id. Save checks the name, the nominal and numbers used
 * in other groups before writing, then closes the screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Edits a group of gift certificates/cards: its name, nominal and the way its numbers are
	/// sold, and the card numbers (typed or scanned). A posted group is shown read only.
	/// </summary>
	public class EditGiftCards : SlimScreen, IBarcodeAware
	{
		private readonly Guid id;
		/// <summary>
		/// Stored cards removed on screen wait here until Save; cards never saved are not tracked.
		/// </summary>
		private readonly List<GiftCard> deleted = new List<GiftCard>();

		public EditGiftCards(GiftCardsGroup doc)
			: this(doc.Id)
		{
			// With a group object given, Load skips the fetch, so a group not yet stored can be
			// edited.
			Doc.Value = doc;
		}

		public EditGiftCards(Guid id)
		{
			this.id = id;
			DisplayName = "Подарочные сертификаты/карты";
		}

		public NotifyValue<GiftCardsGroup> Doc { get; set; }
		public ObservableCollection<GiftCard> Lines { get; } = new ObservableCollection<GiftCard>();
		public NotifyValue<GiftCard> CurrentLine { get; set; }
		public NotifyValue<string> NewBarcode { get; set; }
		public NotifyValue<bool> IsReadOnly { get; set; }

		public override async Task Load()
		{
			if (Doc.Value == null)
				Doc.Value = await Query(s => s.Get<GiftCardsGroup>(id));
			var groupId = Doc.Value.Id;
			// An empty group Id means the group is not stored yet, so there are no cards to query.
			var lines = groupId == Guid.Empty
				? new List<GiftCard>()
				: await Query(s => s.Query<GiftCard>().Where(x => x.GiftCardsGroup.Id == groupId).OrderBy(x => x.Barcode).ToList());
			Lines.Clear();
			lines.Each(x => Lines.Add(x));
			// A group that is not opened is read only. With a null Login the comparison with false
			// fails, so that alone does not make the group read only.
			IsReadOnly.Value = Doc.Value.Status != DocStatus.Opened
				|| Login?.HasWritePermission(PermissionItem.ReferenceBook) == false;
		}

		void IBarcodeAware.BarcodeScanned(string barcode) => AddCard(barcode);

		public void Add()
		{
			AddCard(NewBarcode.Value);
			// The field is cleared after every attempt, even one that was rejected.
			NewBarcode.Value = "";
		}

		// A number is added once and only to an opened group.
		public void AddCard(string barcode)
		{
			// Trimming comes before the duplicate check, so " 123 " and "123" count as the same
			// number.
			barcode = barcode?.Trim();
			if (IsReadOnly || Doc.Value == null || String.IsNullOrEmpty(barcode))
				return;
			if (Lines.Any(x => x.Barcode == barcode)) {
				Manager.Warning($"Номер {barcode} уже есть в группе");
				return;
			}
			var line = new GiftCard { GiftCardsGroup = Doc.Value, Barcode = barcode, IsNew = true };
			Lines.Add(line);
			CurrentLine.Value = line;
		}

		public void Delete()
		{
			if (IsReadOnly || CurrentLine.Value == null)
				return;
			// A card linked to a sale or a payment check stays.
			if (CurrentLine.Value.CheckSale != null || CurrentLine.Value.CheckPayment != null) {
				Manager.Warning("Сертификат/карта уже продан, удалить нельзя");
				return;
			}
			// A card with an empty Id was never saved, so removing it from Lines is enough.
			if (CurrentLine.Value.Id != Guid.Empty)
				deleted.Add(CurrentLine.Value);
			Lines.Remove(CurrentLine.Value);
		}

		public async Task Save()
		{
			if (IsReadOnly)
				return;
			var doc = Doc.Value;
			if (String.IsNullOrWhiteSpace(doc.Name)) {
				Manager.Warning("Не указано наименование группы");
				return;
			}
			if (doc.Nominal <= 0) {
				Manager.Warning("Номинал должен быть больше нуля");
				return;
			}
			// The numbers of other groups may not be repeated: a card is sold by its number.
			var numbers = Lines.Select(x => x.Barcode).ToArray();
			var taken = await Query(s => s.Query<GiftCard>()
				.Where(x => x.GiftCardsGroup.Id != doc.Id && numbers.Contains(x.Barcode))
				.Select(x => x.Barcode)
				.ToList());
			if (taken.Any()) {
				// At most the first ten clashing numbers are listed.
				Manager.Warning("Номера уже используются в других группах: " + String.Join(", ", taken.Take(10)));
				return;
			}
			doc.IsNew = true;
			await Session(s => {
				s.SaveOrUpdate(doc);
				foreach (var line in deleted)
					s.Delete(line);
				// Only new cards are saved; cards already stored are not updated here.
				foreach (var line in Lines.Where(x => x.Id == Guid.Empty))
					s.Save(line);
			});
			// The list is cleared only after the session has run, so a failed save keeps it.
			deleted.Clear();
			NotifyDbChanged(typeof(GiftCardsGroup));
			TryClose();
		}
	}
}
