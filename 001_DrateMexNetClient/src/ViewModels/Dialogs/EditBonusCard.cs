/*
 * A dialog view model that creates or edits a bonus card. The constructor taking a card starts a
 * new one; the constructor taking an id turns on EditMode and lets Load fetch the card. Load also
 * fills the list of active bonus-type discounts. Save checks the card, inserts or updates it, and
 * clears WasCancelled so the caller knows it was stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class EditBonusCard : SlimScreen, ICancelable, IBarcodeAware
	{
		/// <summary>
		/// Set only by the edit constructor. Load uses it to find the card.
		/// </summary>
		private Guid id;

		public EditBonusCard(BonusCard doc)
		{
			// Stays true unless Save completes, so Close or any other exit reports the dialog as
			// cancelled.
			WasCancelled = true;
			Doc.Value = doc;
			DisplayName = "Создание бонусной карты";
		}

		public EditBonusCard(Guid id)
		{
			this.id = id;
			WasCancelled = true;
			EditMode = true;
		}

		public NotifyValue<BonusCard> Doc { get; set; }
		public NotifyValue<List<DiscountType>> DiscountTypes { get; set; }
		public bool WasCancelled { get; private set; }
		public bool EditMode { get; private set; }
		public NotifyValue<bool> CanWrite { get; set; }

		public void BarcodeScanned(string barcode)
		{
			// A scan may set the barcode only on a new card and only with write permission.
			if (EditMode || !CanWrite) {
				return;
			}
			Doc.Value.Barcode = barcode;
			// The barcode is set on the model directly, so the change notification is raised here.
			Doc.Value.OnPropertyChanged(nameof(Doc.Value.Barcode));
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			CanWrite.Value = Login.HasWritePermission(PermissionItem.ReferenceBook);
		}

		public override async Task Load()
		{
			// Ranges are fetched eagerly with each active bonus discount type, and the list is
			// sorted by name.
			DiscountTypes.Value = await Query(s => s.Query<DiscountType>()
				.Where(x => x.IsActive && x.DiscountAlgorithmId == DiscountAlgorithmEnum.Bonus)
				.Fetch(x => x.Ranges)
				.OrderBy(x => x.Name)
				.ToList());

			if (EditMode) {
				Doc.Value = await Query(s => s.Query<BonusCard>().Where(x => x.Id == id)
					.Fetch(x => x.Address)
					.Fetch(x => x.DiscountType)
					.FirstOrDefault());

				// With ?. a card id that finds nothing gives the title with no number instead of
				// throwing.
				DisplayName = "Редактирование бонусной карты №" + Doc.Value?.Barcode;
			}
		}

		public async Task Save()
		{
			if (!IsValid(Doc.Value)) {
				return;
			}

			var duplicate = await Query(s => s.Query<BonusCard>().Any(x => x.Barcode == Doc.Value.Barcode && !x.Hidden));
			// A barcode already used by a non-hidden card blocks only creation. In edit mode the
			// result is ignored.
			if (!EditMode && duplicate) {
				Manager.Warning("Карта с таким номером уже есть");
				return;
			}

			Doc.Value.IsNew = true;
			if (EditMode)
				await Query(s => s.Update(Doc.Value));
			else
				await Query(s => s.Insert(Doc.Value));
			WasCancelled = false;
			TryClose();
		}

		public void Close()
		{
			TryClose();
		}

		public async Task Detail()
		{
			// Opens the history of the current card by its Id.
			await Dialog(new BonusCardHistory(Doc.Value.Id), false, true);
		}
	}
}
