/*
 * Edits one existing waybill line, loaded by id together with its waybill, catalog, product and
 * producer, and binds its shelf and shop-window fields to storage searches. OK validates the edit,
 * then handles a changed GTIN: an invalid value triggers a rescan, and any scan actions already
 * recorded on the line block the change. Next it enforces the rules of the marking category. It
 * then copies the edited fields onto the entity loaded in a new session, creates shelf and
 * shop-window storage entries, and when the GTIN changed updates it and reprices the whole
 * waybill.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Caliburn.Micro;
using Common.Tools;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
	public class EditWaybillLine : SlimScreen, ICancelable
	{
		private System.Guid id;
		/// <summary>
		/// GTIN as loaded; used to detect a change and to restore the value when an edit is
		/// rejected.
		/// </summary>
		private string originGtin;

		public EditWaybillLine(System.Guid id)
		{
			this.id = id;
			WasCancelled = true;
			Shelf = new StorageSearch("", StorageShelfEnum.StorageShelf, CloseCancellation.Token, Env);
			ShopWindow = new StorageSearch("", StorageShelfEnum.ShopWindow, CloseCancellation.Token, Env);
		}

		public StorageSearch ShopWindow { get; set; }
		public StorageSearch Shelf { get; set; }
		public bool WasCancelled { get; set; }
		public NotifyValue<WaybillLine> Item { get; set; }
		public NotifyValue<Producer> Producer { get; set; }
		public NotifyValue<bool> PanelMultiplicityVisible { get; set; }
		public NotifyValue<bool> Unpacked { get; set; }

		public NotifyValue<Product> Product { get; set; }
		public NotifyValue<Catalog> Catalog { get; set; }

		public virtual KatMarking KatMarking { get; set; }
		public NotifyValue<int> KatMark { get; set; }

		public override async Task Load()
		{
			Item.Value = await Query(s => s.Query<WaybillLine>().Fetch(x => x.Waybill).Fetch(x => x.Catalog)
				.FirstOrDefault(x => x.Id == id));
			if (Item.Value == null) {
				throw new EndUserException("Строка накладной не найдена");
			}
			Item.Value.WaybillLatch = true;
			Item.Value.Waybill.Init(Settings);

			Product.Value = await Query(s => s.Query<Product>().FirstOrDefault(x => x.GuidId == Item.Value.ProductGuidId));
			Catalog.Value = await Query(s => s.Query<Catalog>()
				.Fetch(x => x.Category)
				.Fetch(x => x.Name)
				.ThenFetch(x => x.Mnn)
				.FirstOrDefault(x => x.GuidId == Item.Value.Catalog.GuidId));
			// Marks the line when a special markup rule matches the waybill address, product,
			// catalog and producer; a missing product is looked up as id 0.
			Item.Value.SpecialMarkUp = Settings.Value.SpecialMarkups
				.Find(Item.Value.Waybill.Address, Product.Value?.Id ?? 0,
					Catalog.Value, Item.Value.ProducerId) != null;
			if (Item.Value.ProducerId != null) {
				Producer.Value = await Query(s => s.Get<Producer>(Item.Value.ProducerId.Value));
			}

			Shelf.Term.Value = Item.Value.StorageShelf;
			ShopWindow.Term.Value = Item.Value.ShopWindow;
			Unpacked.Value = Item.Value.Unpacked;
			// Keeps the line's Unpacked flag and the multiplicity panel in step with the toggle.
			Unpacked.Subscribe(x => {
				Item.Value.Unpacked = x;
				PanelMultiplicityVisible.Value = x;
			});
			originGtin = Item.Value.Gtin;
		}

		public async Task OK()
		{
			if (!IsValid(Item.Value)) {
				return;
			}
			// Unpacking a vitally important product is forbidden, so saving stops here.
			if (Item.Value.VitallyImportant.GetValueOrDefault() && Item.Value.Unpacked) {
				Manager.Error("Распаковка ЖНВЛС товаров запрещена");
				return;
			}
			if (Item.Value.Unpacked && Item.Value.Quantity > Item.Value.Multiplicity) {
				Manager.Error("Указанное 'Количество' больше значения 'Количества в упаковке'");
				return;
			}

			// Comparison ignores surrounding spaces, but a null and an empty GTIN still differ:
			// null?.Trim() is null while "".Trim() is "".
			bool isGtinValueChanged = originGtin?.Trim() != Item.Value.Gtin?.Trim();
			int sgtinActionsCount = 0;

			if (isGtinValueChanged) {
				if (!WaybillLine.IsMatchGtin(Item.Value.Gtin)) {
					var dialog = new ScanMarking("Указан неверный GTIN, для редактирования значения GTIN",
						false, false, false, KatMark.Value == 2);
					new DialogResult(dialog).Execute(new ActionExecutionContext());
					if (dialog.WasCancelled) {
						Item.Value.Gtin = originGtin;
						return;
					}
					// The first 14 characters of the scanned code become the new GTIN.
					Item.Value.Gtin = dialog.Barcode.Substring(0, 14);
				}

				// Counts scan actions on this line, loose or bound to a box. Any such action blocks a
				// GTIN change.
				sgtinActionsCount = await Query(s => s.Query<SgtinAction>().Where(x => x.DocLineId == Item.Value.Id).Count());

				if (sgtinActionsCount > 0) {
					Manager.Error("По данной позиции уже есть отсканированные и привязанные КИЗ, редактирование GTIN невозможно");
					Item.Value.Gtin = originGtin;
					return;
				}
			}

			if (isGtinValueChanged) {
				await Sync();
			}

			// Marking category 1 requires a GTIN; the original value is restored before returning.
			if (KatMark.Value == 1 && string.IsNullOrEmpty(Item.Value.Gtin)) {
				Manager.Error("Для данной категории маркировки должен быть указан Gtin.");
				Item.Value.Gtin = originGtin;
				return;
			}

			if (Item.Value.KatMark != KatMark.Value && KatMark.Value == 0) {
				// Scan actions on this line block the switch to unmarked.
				sgtinActionsCount = await Query(s => s.Query<SgtinAction>().Where(x => x.DocLineId == Item.Value.Id).Count());
				if (sgtinActionsCount > 0) {
					Manager.Error("По данной позиции уже есть отсканированные и привязанные КИЗ, изменить категорию маркировки на \"Немаркированый товар\" нельзя ");
					return;
				}
				else {
					// Switching to unmarked clears the GTIN and flags the change so UpdateGtin
					// runs during the save.
					Item.Value.Gtin = "";
					isGtinValueChanged = true;
				}
			}

			await Session(s => {
				// The edits are copied field by field onto the entity loaded in this session; Item
				// itself is not saved.
				var waybillLine = s.Load<WaybillLine>(id);
				waybillLine.EAN13 = Item.Value.EAN13;
				waybillLine.ProducerCost = Item.Value.ProducerCost;
				waybillLine.SupplierCostWithoutNds = Item.Value.SupplierCostWithoutNds;
				waybillLine.Amount = Item.Value.Amount;
				waybillLine.NdsAmount = Item.Value.NdsAmount;
				waybillLine.SupplierCost = Item.Value.SupplierCost;
				waybillLine.Nds = Item.Value.Nds;
				waybillLine.RealRetailMarkup = Item.Value.RealRetailMarkup;
				waybillLine.RetailMarkup = Item.Value.RetailMarkup;
				waybillLine.RetailCost = Item.Value.RetailCost;
				waybillLine.Certificates = Item.Value.Certificates;
				waybillLine.SerialNumber = Item.Value.SerialNumber;
				waybillLine.Period = Item.Value.Period;
				waybillLine.VitallyImportant = Item.Value.VitallyImportant;
				waybillLine.BillOfEntryNumber = Item.Value.BillOfEntryNumber;
				waybillLine.Unit = Item.Value.Unit;
				waybillLine.Quantity = Item.Value.Quantity;
				waybillLine.Unpacked = Item.Value.Unpacked;
				waybillLine.Multiplicity = Item.Value.Multiplicity;
				waybillLine.StorageShelf = Item.Value.StorageShelf;
				waybillLine.ShopWindow = Item.Value.ShopWindow;
				waybillLine.StorageShelf = Shelf.Term.Value;
				waybillLine.KatMark = KatMark.Value;
				// Ensures a storage entry exists for this address, catalog and shelf name.
				StorageShelf.TryCreateStorage(s,
					new StorageShelf(waybillLine.Waybill.Address,
						waybillLine.Catalog,
						waybillLine.StorageShelf,
						StorageShelfEnum.StorageShelf));
				waybillLine.ShopWindow = ShopWindow.Term.Value;
				StorageShelf.TryCreateStorage(s,
					new StorageShelf(waybillLine.Waybill.Address,
						waybillLine.Catalog,
						waybillLine.ShopWindow,
						StorageShelfEnum.ShopWindow));
				// A GTIN change is written through UpdateGtin with the current login, after which
				// the whole waybill is repriced and saved.
				if (isGtinValueChanged) {
					waybillLine.UpdateGtin(s, this.Login, Item.Value.Gtin);
					var waybill = s.Load<Waybill>(waybillLine.Waybill.Id);
					waybill.Pricing();
					s.Update(waybill);
				}
			});

			// Reached only after the save, so any early return leaves the dialog counted as
			// cancelled.
			WasCancelled = false;
			TryClose();
		}
	}
}
