using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	// An entry of the address filter of the stock screens; no address means every address.
	public class StockAddressFilter
	{
		public StockAddressFilter(Address address)
		{
			Address = address;
		}

		public Address Address { get; }
		public override string ToString() => Address?.Name ?? "Все адреса";
	}

	/// <summary>
	/// The stock of the addresses: lots with goods, free or reserved, filtered by address, category, status,
	/// rejection and a search term (name, barcode or waybill number). From a lot the source waybill opens, or a
	/// reassessment of it starts.
	/// </summary>
	public class Stocks : SlimScreen, IBarcodeAware
	{
		public const string AllCategories = "Все товары";
		public const string VitallyImportant = "ЖНВЛП";
		public const string NotVitallyImportant = "Кроме ЖНВЛП";
		public const string Marked = "Маркированные";

		public Stocks()
		{
			DisplayName = "Товарные запасы";
			SearchBehavior = new SearchBehavior(this);
			Filtercategory.Value = new[] { AllCategories, VitallyImportant, NotVitallyImportant, Marked };
			CurrentFiltercategory.Value = AllCategories;
			StatusFilter.Value = SelectableHelper.FromEnum<StockStatus>();
			TrackDb(typeof(Stock));
			DbReloadToken
				.Merge(SearchBehavior.ActiveSearchTerm.Changed())
				.Merge(CurrentFilter.Changed())
				.Merge(CurrentFiltercategory.Changed())
				.Merge(OnlyRejected.Changed())
				.Merge(StatusFilter.FilterChanged())
				.Throttle(TimeSpan.FromMilliseconds(100), UiScheduler)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadItems))
				.Subscribe(x => {
					Items.Reset(x);
					ItemsTotal.Value = new List<ItemsTotalRow> {
						new ItemsTotalRow { DisplayedQuantity = x.Sum(y => y.Quantity).ToString("0.###"), ReservedQuantity = x.Sum(y => y.ReservedQuantity) }
					};
				}, CloseCancellation.Token);
			CurrentItem.Select(x => x?.WaybillId != null).Subscribe(CanOpenWaybill);
		}

		// The totals row under the list (DgItemsTotal): the quantities of the lots shown.
		public class ItemsTotalRow
		{
			public string Product { get; set; } = "Итого:";
			public string DisplayedQuantity { get; set; }
			public decimal ReservedQuantity { get; set; }
		}

		public SearchBehavior SearchBehavior { get; }
		// A collection rather than a value: the view asks it for rows directly.
		public ReactiveCollection<Stock> Items { get; } = new ReactiveCollection<Stock>();
		public NotifyValue<List<ItemsTotalRow>> ItemsTotal { get; set; }
		public NotifyValue<Stock> CurrentItem { get; set; }
		public NotifyValue<StockAddressFilter[]> Filter { get; set; }
		public NotifyValue<StockAddressFilter> CurrentFilter { get; set; }
		public NotifyValue<string[]> Filtercategory { get; set; }
		public NotifyValue<string> CurrentFiltercategory { get; set; }
		public NotifyValue<IList<Selectable<StockStatus>>> StatusFilter { get; set; }
		public NotifyValue<bool> OnlyRejected { get; set; }
		public NotifyValue<bool> CanOpenWaybill { get; set; }
		public NotifyValue<bool> CanReassessment { get; set; }

		// The columns shown at first; the user can show the others.
		public static HashSet<string> GetStockVisibility()
		{
			return new HashSet<string> {
				nameof(Stock.AddressName),
				nameof(Stock.Barcode),
				nameof(Stock.Product),
				nameof(Stock.Producer),
				nameof(Stock.ProductGroup),
				nameof(Stock.SerialNumber),
				nameof(Stock.Exp),
				nameof(Stock.DisplayedQuantity),
				nameof(Stock.ReservedQuantity),
				nameof(Stock.SupplierCost),
				nameof(Stock.RetailMarkup),
				nameof(Stock.RetailCost),
				nameof(Stock.SupplierFullName),
				nameof(Stock.WaybillNumber),
				nameof(Stock.DocumentDate),
				nameof(Stock.StorageShelf),
			};
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			var canWrite = Login?.HasWritePermission(PermissionItem.ReassessmentDoc) ?? false;
			CurrentItem.Select(x => x != null && x.Quantity > 0 && x.Status == StockStatus.Available && canWrite)
				.Subscribe(CanReassessment);
		}

		public override Task Load()
		{
			// The current address of the program is chosen at first.
			Filter.Value = new[] { new StockAddressFilter(null) }
				.Concat(Addresses.Select(x => new StockAddressFilter(x)))
				.ToArray();
			CurrentFilter.Value = Filter.Value.FirstOrDefault(x => x.Address?.Id == Shell?.CurrentAddress.Value?.Id)
				?? Filter.Value[0];
			return base.Load();
		}

		public List<Stock> LoadItems(IStatelessSession s)
		{
			var query = s.Query<Stock>().Where(x => !x.Hidden && (x.Quantity > 0 || x.ReservedQuantity > 0));
			var address = CurrentFilter.Value?.Address;
			if (address != null)
				query = query.Where(x => x.Address == address);
			if (StatusFilter.IsFiltred()) {
				var statuses = StatusFilter.GetValues();
				query = query.Where(x => statuses.Contains(x.Status));
			}
			if (OnlyRejected)
				query = query.Where(x => x.RejectStatus == RejectStatus.Perhaps || x.RejectStatus == RejectStatus.Defective);
			switch (CurrentFiltercategory.Value) {
				case VitallyImportant:
					query = query.Where(x => x.VitallyImportant);
					break;
				case NotVitallyImportant:
					query = query.Where(x => !x.VitallyImportant);
					break;
				case Marked:
					query = query.Where(x => x.KatMark != 0 && x.Gtin != null && x.Gtin != "");
					break;
			}
			var term = SearchBehavior.ActiveSearchTerm.Value;
			if (!string.IsNullOrEmpty(term)) {
				if (Util.IsValidBarCode(term))
					query = query.Where(x => x.Barcode == term);
				else if (StockSearch.IsWaybillId.IsMatch(term))
					query = query.Where(x => x.WaybillNumber == term || x.Product.Contains(term));
				else
					query = query.Where(x => x.Product.Contains(term));
			}
			var items = query.Fetch(x => x.Address)
				.OrderBy(x => x.Product)
				.ThenBy(x => x.RetailCost)
				.ToList();
			foreach (var item in items.Where(x => x.AddressName == null))
				item.AddressName = item.Address?.Name;
			return items;
		}

		void IBarcodeAware.BarcodeScanned(string barcode)
		{
			SearchBehavior.SearchText.Value = barcode;
			SearchBehavior.ActiveSearchTerm.Value = barcode;
		}

		public void OpenWaybill()
		{
			if (!CanOpenWaybill)
				return;
			Shell.OpenWaybill(CurrentItem.Value.WaybillId.Value);
		}

		/// <summary>
		/// Starts a reassessment of the current lot: the new price is asked, a reassessment document of the lot's
		/// address is created with it and opened.
		/// </summary>
		public async Task Reassessment()
		{
			if (!CanReassessment)
				return;
			await ReassessStock(CurrentItem.Value);
		}
	}
}
