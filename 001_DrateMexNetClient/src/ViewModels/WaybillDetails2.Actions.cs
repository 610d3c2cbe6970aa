using System;
using System.Linq;
using System.Threading.Tasks;
using Common.Tools;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Waybills;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels
{
	/// <summary>
	/// A receipt waybill with its lines: scanning confirms lines (HandleBarcode), user-created waybills take
	/// lines from the catalogue, marked goods are confirmed in the marking screen.
	/// </summary>
	public partial class WaybillDetails2
	{
		// True while the marking screen is opened for water (volume-sort) codes; the marking screen resets it.
		public static bool IsMarkingWater { get; set; }

		public WaybillDetails2(Guid id)
		{
			this.id = id;
			DisplayName = "Детализация накладной";
		}

		public NotifyValue<Waybill> Waybill { get; set; }
		public NotifyValue<WaybillLine> CurrentWaybillLine { get; set; }
		public NotifyValue<bool> CanEditGtin { get; set; }
		public NotifyValue<bool> CanOpenMarking { get; set; }

		public override async Task Load()
		{
			// Pricing (Move, an added line) and the protocol read the lines' catalogues.
			var waybill = (Waybill)await Query(s => BaseDoc.GetDocument(s, DrateMex.Contract.InventoryDocType.Waybill, id));
			if (waybill == null)
				throw new EndUserException("Накладная не найдена");
			waybill.Init(Settings);
			Waybill.Value = waybill;
			DisplayName = $"{waybill.DisplayName} {waybill.DisplayedText}";
			CanOpenMarking.Value = waybill.Lines.Any(x => !x.Hidden && x.IsMarking);
		}

		public async Task OpenMarking()
		{
			if (!CanOpenMarking.Value)
				return;
			IsMarkingWater = CurrentWaybillLine.Value?.KatMark == (int)KatMarking.Water;
			await Dialog(new Marking(Waybill.Value), false, true);
		}

		// Enter on a line opens it in its editor; the waybill is read again with what was saved.
		public async Task EnterLine()
		{
			var line = CurrentWaybillLine.Value;
			if (line == null)
				return;
			await Dialog(new EditWaybillLine(line.Id));
			await Reload(line.Id);
		}

		// The line's goods matched to a product and producer of the catalogue, where the line allows it.
		public async Task MatchProduct()
		{
			var line = CurrentWaybillLine.Value;
			if (line == null)
				return;
			var match = new Waybills.MatchProduct(line);
			await Dialog(match);
			await Session(s => {
				var saved = s.Load<WaybillLine>(line.Id);
				if (match.CanMatchProduct && match.CurrentProduct.Value != null) {
					saved.ProductGuidId = match.CurrentProduct.Value.GuidId;
					saved.Catalog = match.CurrentProduct.Value.Catalog;
					saved.WasMatchProduct = true;
				}
				if (match.CanMatchProducer && match.CurrentProducer.Value != null) {
					saved.ProducerId = match.CurrentProducer.Value.Id;
					saved.WasMatchProducer = true;
				}
			});
			await Reload(line.Id);
		}

		// An unposted waybill goes to another address and is priced by its markups.
		public async Task Move()
		{
			var waybill = Waybill.Value;
			if (!waybill.IsNotPosted)
				return;
			var dialog = new WaybillMoveDialog { DstAddresses = Addresses.Where(x => x.Id != waybill.Address?.Id).ToList() };
			await Dialog(dialog);
			waybill.Address = dialog.DstAddress.Value;
			waybill.AddressName = waybill.Address.Name;
			waybill.Calculate(Settings.Value);
			await Session(s => {
				s.Update(waybill);
				waybill.Lines.Each(s.Update);
			});
			await Reload(CurrentWaybillLine.Value?.Id);
		}

		// The totals the user types over the computed ones: both, the sum or the VAT.
		public Task EditSum() => EditTotals(new EditSumSettings(Waybill.Value), x => {
			Waybill.Value.UserSum = x.UserSum;
			Waybill.Value.UserTaxSum = x.UserTaxSum;
		});

		public Task EditUserSum() => EditTotals(new EditUserSumSettings(Waybill.Value), x => Waybill.Value.UserSum = x.UserSum);

		public Task EditUserTaxSum() => EditTotals(new EditUserTaxSumSettings(Waybill.Value), x => Waybill.Value.UserTaxSum = x.UserTaxSum);

		private async Task EditTotals<T>(T totals, Action<T> apply)
		{
			await Dialog(new SimpleSettings(totals));
			apply(totals);
			await Session(s => s.Update(Waybill.Value));
			await Reload(CurrentWaybillLine.Value?.Id);
		}

		// Brings the goods into stock; marked goods whose codes are not all confirmed come on hold.
		public async Task Post()
		{
			if (!Waybill.Value.IsNotPosted)
				return;
			await using (var session = await OpenSessionAsync()) {
				await BaseDoc.PostDocument(await BaseDoc.GetDocument(session, Waybill.Value.GetDocType(), id), session, Config, GQLClient, Login);
				await session.Commit();
			}
			NotifyDbChanged(typeof(Waybill));
			NotifyDbChanged(typeof(Stock));
			await Reload(CurrentWaybillLine.Value?.Id);
		}

		// The protocol of agreed prices of the vital drugs, signed by the person asked for (kept in the loaded settings).
		public async Task PrintProtocol()
		{
			await Dialog(new RequirementNegotiationProtocol());
			await PreviewAsync(new WaybillProtocolDocument2(Waybill.Value, Waybill.Value.Lines.Where(x => !x.Hidden).ToList()));
		}

		public Task PrintPriceTags() => PrintTags("Ценники", TagType.PriceTag);

		public Task PrintRackingMaps() => PrintTags("Стеллажные карты", TagType.RackingMap);

		// Tags of the waybill's goods: the ones ticked in SelectTag, else the one chosen there.
		private async Task PrintTags(string name, TagType type)
		{
			var waybill = Waybill.Value;
			var tags = waybill.Lines.Where(x => !x.Hidden).Select(x => new TagPrintable {
				Product = x.Product,
				ClientName = waybill.WaybillSettings?.Name,
				AddressName = waybill.WaybillSettings?.Address ?? waybill.AddressName,
				Barcode = x.Barcode,
				BarcodeCopyCount = 1,
				ProviderDocumentId = waybill.ProviderDocumentId,
				DocumentDate = waybill.DocumentDate,
				SerialNumber = x.SerialNumber,
				RetailCost = x.RetailCost,
			}).ToList();
			var select = new SelectTag(tags);
			await Dialog(select);
			var selected = tags.Where(x => x.Selected).ToList();
			if (selected.Count == 0 && select.CurrentItem.Value != null)
				selected.Add(select.CurrentItem.Value);
			if (selected.Count > 0)
				await PreviewAsync(new TagDocument(selected, type), name);
		}

		private async Task Reload(Guid? lineId)
		{
			await Load();
			CurrentWaybillLine.Value = Waybill.Value.Lines.FirstOrDefault(x => x.Id == lineId);
		}

		public override PrintResult Print()
		{
			return new PrintResult(DisplayName, new WaybillDocument2(Waybill.Value, Waybill.Value.Lines.Where(x => !x.Hidden).ToList()));
		}

		/// <summary>
		/// Confirms one more unit of the line by its scan and makes the line current. A marked line takes
		/// only its marking codes, each once, kept as confirmed codes of the line. False when there is no
		/// line or all its units are confirmed.
		/// </summary>
		private async Task<bool> TryConfirm(WaybillLine line, string barcode)
		{
			if (line == null || line.Confirmed)
				return false;
			CurrentWaybillLine.Value = line;
			await using (var session = await OpenSessionAsync()) {
				if (line.IsMarking) {
					if (!SgtinAction.IsMatchSgtin(barcode)) {
						Manager.Warning($"Товар '{line.Product}' маркирован, отсканируйте код маркировки с упаковки");
						return true;
					}
					var action = await SgtinAction.LoadSgtinActions(session, line).FirstOrDefault(x => x.Sgtin == barcode);
					if (action?.Confirmed == true) {
						Manager.Warning($"КИЗ '{barcode}' уже отсканирован");
						return true;
					}
					// A forward-accepted line confirms only the codes matched from the shipping notice.
					if (action == null && line.AcceptType == AcceptType.Forward)
						throw new EndUserException("Для позиции прямого подтверждения, должно быть проведено сопоставление с уведомлением об отгрузке!");
					action = action ?? new SgtinAction(barcode) {
						DocId = Waybill.Value.Id,
						DocLineId = line.Id,
						Address = Waybill.Value.Address,
						TypeDoc = Waybill.Value.GetDocType(),
					};
					action.Confirm();
					await action.Save(session);
				}
				line.ConfirmedQuantity++;
				line.Confirmed = line.ConfirmedQuantity >= line.Quantity;
				await session.Save(line);
				await session.Commit();
			}
			return true;
		}

		/// <summary>
		/// Builds the line chosen in the catalogue dialog, prices the waybill with it and saves both; a
		/// cancelled dialog ends the operation.
		/// </summary>
		private async Task<WaybillLine> AddLine(AddWaybillLineFromCatalog dialog)
		{
			if (dialog.WasCancelled)
				throw new OperationCanceledException();
			var waybill = Waybill.Value;
			var product = dialog.CurrentProduct.Value;
			var producer = dialog.CurrentProducer.Value;
			var line = new WaybillLine {
				Waybill = waybill,
				Catalog = product.Catalog,
				ProductGuidId = product.GuidId,
				Product = product.Name,
				ProducerId = producer?.Id,
				Producer = producer?.Name,
				VitallyImportant = product.Catalog.VitallyImportant,
				Quantity = dialog.Quantity.Value,
				Multiplicity = dialog.Unpacked.Value ? dialog.Multiplicity.Value : 1,
				Unpacked = dialog.Unpacked.Value,
				Nds = dialog.Nds.Value,
				SupplierCost = dialog.SupplierCost.Value,
				ProducerCost = dialog.ProducerCostWithoutNds.Value,
				RetailCost = dialog.RetailCost.Value,
				KatMark = dialog.KatMark.Value,
			};
			waybill.Lines.Add(line);
			waybill.Pricing();
			await Session(s => {
				s.Save(line);
				s.Update(waybill);
			});
			CurrentWaybillLine.Value = line;
			return line;
		}
	}
}
