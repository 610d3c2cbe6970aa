/*
 * Lists the stock for sale at the given address that belongs to the other visible catalog forms
 * sharing the given catalog's Mnn. Everything runs in one session callback: first the Mnn id, then
 * the sibling catalog ids, then the stock filtered by those ids. Rows are sorted by product, then
 * by expiry, and the first row is selected. ProductInfo follows the selected row's product so its
 * catalog card stays in step with the cursor.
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
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory.Cashbox
{
	/// <summary>
	/// Offered to the cashier after a product is added (Settings column ShowRelatedProducts): the stock for sale at
	/// the address of the other forms with the same international name. EnterItem picks one to add.
	/// </summary>
	public class RelatedProducts : SlimScreenWithAddress, ICancelable
	{
		private readonly Guid catalogGuidId;

		public RelatedProducts(Guid catalogGuidId, Address address)
		{
			DisplayName = "Сопутствующие товары";
			WasCancelled = true;
			this.catalogGuidId = catalogGuidId;
			Address = address;
			// A null CurrentItem maps to a null id, which ProductInfo2 turns into a null catalog.
			ProductInfo = new ProductInfo2(Manager, CurrentItem.Select(x => (Guid?)x?.ProductGuidId));
		}

		public bool WasCancelled { get; private set; }
		public ProductInfo2 ProductInfo { get; set; }
		public NotifyValue<List<Stock>> Items { get; set; }
		public NotifyValue<Stock> CurrentItem { get; set; }

		public override async Task Load()
		{
			Items.Value = await Query(s => {
				var mnnId = s.Query<Catalog>().Where(x => x.GuidId == catalogGuidId).Select(x => x.Name.Mnn.Id).FirstOrDefault();
				// FirstOrDefault gives 0 when no catalog row matches, and the list is then empty
				// without any further queries.
				if (mnnId == 0)
					return new List<Stock>();
				// The starting catalog itself is excluded, so only other forms are offered.
				var catalogIds = s.Query<Catalog>()
					.Where(x => x.Name.Mnn.Id == mnnId && x.GuidId != catalogGuidId && !x.Hidden)
					.Select(x => x.GuidId)
					.ToArray();
				return Stock.AvailableStocks(s, Address)
					.Where(x => catalogIds.Contains(x.CatalogGuidId) && x.RetailCost > 0 && x.InternetOrderId == null)
					.OrderBy(x => x.Product)
					.ThenBy(x => x.Exp)
					.ToList();
			});
			// When the list is empty this sets null, and EnterItem then does nothing.
			CurrentItem.Value = Items.Value.FirstOrDefault();
		}

		public void EnterItem()
		{
			if (CurrentItem.Value == null)
				return;
			WasCancelled = false;
			TryClose();
		}
	}
}
