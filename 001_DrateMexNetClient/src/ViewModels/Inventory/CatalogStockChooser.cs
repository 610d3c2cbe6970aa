/*
 * Runs a two-step pick: a catalog screen is shown first, and when it deactivates without
 * cancellation a freshly built stock screen replaces it, while a cancelled catalog step or the
 * finished stock step closes the whole conductor. Escape on a cancelled stock screen clears its
 * ordered amounts and returns to the catalog. A quantity and retail-cost screen loads the
 * product's catalog, packages and stock warnings through database queries, and clears its
 * cancelled flag only once both values are entered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using Caliburn.Micro;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class CatalogStockChooser : Conductor<IScreen>.Collection.OneActive
	{
		public StockChooser StockChooser;
		public Screen CatalogChooser;
		private Func<StockChooser> stockChooserBuilder;

		public CatalogStockChooser(Screen catalog, Func<StockChooser> stockChooser)
		{
			stockChooserBuilder = stockChooser;
			CatalogChooser = catalog;
			CatalogChooser.Parent = this;
			IoC.BuildUp(CatalogChooser);
			ChangeActiveItem(CatalogChooser, false);
		}

		/// <summary>
		/// Child screens land here when they close; the cast below requires CatalogChooser to
		/// implement ICancelable.
		/// </summary>
		public override void DeactivateItem(IScreen item, bool close)
		{
			if (item == CatalogChooser) {
				if (!((ICancelable)CatalogChooser).WasCancelled) {
					// A new stock screen is built on each pass, so going back to the catalog and
					// forward again never reuses the old one.
					StockChooser = stockChooserBuilder();
					IoC.BuildUp(StockChooser);
					ChangeActiveItem(StockChooser, close: false);
				}
				else {
					TryClose();
				}
			}

			if (item is StockChooser) {
				TryClose();
			}
		}

		protected override void OnActivate()
		{
			base.OnActivate();
			DisplayName = ActiveItem.DisplayName;
		}

		public void ESCPressed()
		{
			if (ActiveItem == StockChooser && StockChooser.WasCancelled) {
				// Zeroing Ordered discards the quantities entered before returning to the catalog.
				StockChooser.Items.Value.ForEach(x => x.Ordered = 0);
				var chooser = CatalogChooser as CatalogChooser;
				if (chooser != null)
					chooser.WasCancelled = true;
				ChangeActiveItem(CatalogChooser, false);
			}
			else if (ActiveItem == CatalogChooser) {
				TryClose();
			}
		}

		public override void TryClose()
		{
			(CatalogChooser as IDisposable)?.Dispose();
			// StockChooser stays null until the catalog step completes without cancellation.
			StockChooser?.Dispose();
			base.TryClose();
		}
	}

	public class HelpItem
	{
		public HelpItem(string hotKeys, string name)
		{
			HotKeys = hotKeys;
			Name = name;
		}

		public string HotKeys { get; set; }
		public string Name { get; set; }
	}

	public class InputQuantityRetailCost : SlimScreenWithAddress, ICancelable
	{
		private Catalog catalog;
		private Product product;

		protected InputQuantityRetailCost()
		{
			// Starts cancelled so that closing without OK reports a cancel.
			WasCancelled = true;
			DisplayName = "Свободная продажа";
			Quantity.Value = 1;
			// A chosen package's quantity becomes Multiplicity; null packages are skipped, leaving
			// the previous value.
			CurrentPackage
				.Where(x => x != null)
				.Select(x => (uint?)x.Quantity)
				.Subscribe(Multiplicity);
			// Each new package list selects its first entry; a null or empty list sets
			// CurrentPackage to null.
			Packages.Select(x => x?.FirstOrDefault())
				.Subscribe(CurrentPackage);
		}

		public InputQuantityRetailCost(Product product)
			: this()
		{
			this.product = product;
		}

		public NotifyValue<string> ProductName { get; set; }
		public NotifyValue<string> Warning { get; set; }
		public NotifyValue<Package> CurrentPackage { get; set; }
		public NotifyValue<Package[]> Packages { get; set; }
		public NotifyValue<uint?> Quantity { get; set; }
		public NotifyValue<uint?> Multiplicity { get; set; }
		public NotifyValue<decimal?> RetailCost { get; set; }
		public bool WasCancelled { get; set; }

		public override async Task Load()
		{
			var warnings = new List<string>();
			// First throws if no catalog matches the product's catalog GuidId.
			catalog = await Query(s => s.Query<Catalog>()
				.Fetch(x => x.Name)
				.First(x => x.GuidId == product.Catalog.GuidId));
			ProductName.Value = product.Name;
			Packages.Value = await Query(s => s.Query<Package>()
				.Where(x => x.Catalog == catalog)
				.ToArray());
			if (catalog.VitallyImportant) {
				warnings.Add("Распаковка ЖНВЛС товаров запрещена");
			}

			// Looks for available stock at this Address of the same catalog already split into a
			// multiplicity above one.
			var hasAny = await Query(s => Stock.AvailableStocks(s, Address)
				.Any(x => x.CatalogGuidId == catalog.GuidId && x.Multiplicity > 1));
			if (hasAny) {
				warnings.Add("На складе есть распакованные партии");
			}

			Warning.Value = warnings.Implode(Environment.NewLine);
		}

		/// <summary>
		/// A missing value replaces Warning, hiding the load warnings, and keeps the screen open
		/// and cancelled.
		/// </summary>
		public void OK()
		{
			if (!Quantity.Value.HasValue) {
				Warning.Value = "Не указано количество";
				return;
			}

			if (!RetailCost.Value.HasValue) {
				Warning.Value = "Не указано розничная цена";
				return;
			}

			WasCancelled = false;

			TryClose();
		}
	}
}
