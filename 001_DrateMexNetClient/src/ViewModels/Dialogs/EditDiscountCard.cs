/*
 * Dialog that either creates a discount card from a given DiscountCard or, given a card id, loads
 * the stored card and edits it. Load fills the list of active discount types that use the
 * cumulative or fixed algorithm and, in edit mode, loads the card itself. Save checks the card and
 * then inserts or updates it. A scanned barcode fills in the card number only while creating a
 * card and only with write permission.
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
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class EditDiscountCard : SlimScreen, ICancelable, IBarcodeAware
	{
		/// <summary>
		/// Only Load reads this, and only in edit mode.
		/// </summary>
		private Guid id;

		public EditDiscountCard(DiscountCard doc)
		{
			WasCancelled = true;
			Doc.Value = doc;
			DisplayName = "Создание карты";
		}

		public EditDiscountCard(Guid id)
		{
			this.id = id;
			WasCancelled = true;
			EditMode = true;
		}

		public NotifyValue<DiscountCard> Doc { get; set; }
		public NotifyValue<List<DiscountType>> DiscountTypes { get; set; }
		public bool WasCancelled { get; private set; }
		public bool EditMode { get; private set; }
		public NotifyValue<bool> CanWrite { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();

			// Write permission is read once, when the dialog is initialized.
			CanWrite.Value = Login.HasWritePermission(PermissionItem.ReferenceBook);
		}

		public override async Task Load()
		{
			// Each type's Ranges are fetched together with the types, in the same query.
			DiscountTypes.Value = await Query(
				s => s.Query<DiscountType>()
					.Where(x => x.IsActive)
					.Where(x => x.DiscountAlgorithmId == DiscountAlgorithmEnum.Cumulative
						|| x.DiscountAlgorithmId == DiscountAlgorithmEnum.Fix)
					.Fetch(x => x.Ranges)
					.OrderBy(x => x.Name).ToList());
			if (EditMode) {
				Doc.Value = await Query(s => s.Query<DiscountCard>()
					.Where(x => x.Id == id)
					.Fetch(x => x.Address)
					.Fetch(x => x.DiscountType)
					.FirstOrDefault());

				// The ?. still builds a title when no card matches the id.
				DisplayName = $"Редактирование карты №{Doc.Value?.Barcode}";
			}
		}

		public void BarcodeScanned(string barcode)
		{
			if (EditMode || !CanWrite)
				return;

			Doc.Value.Barcode = barcode;
			// The change notification is raised by hand because the barcode is assigned directly
			// on the card object.
			Doc.Value.OnPropertyChanged(nameof(Doc.Value.Barcode));
		}

		public async Task Save()
		{
			if (!IsValid(Doc.Value))
				return;

			// Only cards that are not hidden count, and a match blocks saving only in create mode.
			var cardExist = await Query(s => s.Query<DiscountCard>().Any(x => x.Barcode == Doc.Value.Barcode && !x.Hidden));

			if (!EditMode && cardExist) {
				Manager.Warning("Карта с таким номером уже есть");
				return;
			}

			if (EditMode) {
				// In edit mode the card is marked IsNew before Update is called.
				Doc.Value.IsNew = true;
				await this.Query(s => s.Update(Doc.Value));
			}
			else {
				await this.Query(s => s.Insert(Doc.Value));
			}

			WasCancelled = false;
			TryClose();
		}

		public void Close()
		{
			TryClose();
		}
	}
}
