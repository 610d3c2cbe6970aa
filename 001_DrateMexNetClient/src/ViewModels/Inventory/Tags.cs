using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Price tags, racking maps and barcode labels of the available stock: the ticked rows are printed, or the
	/// current row when none is ticked.
	/// </summary>
	public class Tags : SlimScreen
	{
		public Tags()
		{
			DisplayName = "Ценники";
		}

		public NotifyValue<List<TagPrintable>> Lines { get; set; }
		public NotifyValue<TagPrintable> CurrentLine { get; set; }
		public NotifyValue<string> SearchText { get; set; }

		protected override void OnInitialize()
		{
			TrackDb(typeof(Stock));
			DbReloadToken.Merge(SearchText.Changed())
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(LoadItems))
				.Subscribe(Lines, CloseCancellation.Token);
			// The list listens before the screen loads.
			base.OnInitialize();
		}

		// One row per available lot of the user's addresses; the client name is that of the address's waybill
		// settings, as on the barcode labels of the custom barcodes.
		public List<TagPrintable> LoadItems(IStatelessSession s)
		{
			var addressIds = Addresses.Select(x => x.Id).ToArray();
			var term = SearchText.Value;
			var stocks = s.Query<Stock>()
				.Where(x => x.Status == StockStatus.Available && x.Quantity > 0 && addressIds.Contains(x.Address.Id))
				.Where(x => string.IsNullOrEmpty(term) || x.Product.Contains(term) || x.Barcode.Contains(term))
				.Fetch(x => x.Address)
				.OrderBy(x => x.Product)
				.ToList();
			var waybills = Settings.Value?.Waybills ?? new List<WaybillSettings>();
			return stocks.Select(x => {
				var settings = waybills.FirstOrDefault(y => y.BelongsToAddress?.Id == x.Address?.Id);
				return new TagPrintable {
					Product = x.Product,
					ClientName = settings?.Name,
					AddressName = settings?.Address ?? x.Address?.Name,
					Barcode = x.Barcode,
					BarcodeCopyCount = 1,
					ProviderDocumentId = x.WaybillNumber,
					DocumentDate = x.DocumentDate,
					SerialNumber = x.SerialNumber,
					RetailCost = x.RetailCost,
					CatalogGuidId = x.CatalogGuidId,
				};
			}).ToList();
		}

		private List<TagPrintable> PrintableLines()
		{
			var selected = (Lines.Value ?? new List<TagPrintable>()).Where(x => x.Selected).ToList();
			if (selected.Count == 0 && CurrentLine.Value != null)
				selected.Add(CurrentLine.Value);
			return selected;
		}

		private Task Print(string name, Func<List<TagPrintable>, IFixedDocumentBuilder> build)
		{
			var lines = PrintableLines();
			if (lines.Count == 0) {
				Manager.Warning("Не выбраны товары для печати");
				return Task.CompletedTask;
			}
			return PreviewAsync(build(lines), name);
		}

		public Task PrintPriceTags() => Print("Ценники", x => new TagDocument(x, TagType.PriceTag));

		public Task PrintRackingMaps() => Print("Стеллажные карты", x => new TagDocument(x, TagType.RackingMap));

		public Task PrintBarcode() => Print("Штрихкоды", x => new BarcodeDocument(x));
	}
}
