/*
 * Shows one catalog product with what is in stock of it, per producer, counting every catalog
 * entry that shares its name. Load does all the reading in one query session: it finds the
 * product, collects the ids of its name's entries, reads their positive stock and the buyer sale
 * lines of the last SalesDays days, and groups the stock by producer. It then sets CurrentCatalog,
 * the title and Items from the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Offers
{
	/// <summary>
	/// A product of the catalog with what the pharmacy has of it: the stock of every synonym (the
	/// catalog entries sharing its name) summed per producer, with the average daily sales of the
	/// last SalesDays days.
	/// </summary>
	public class CatalogOfferViewModel : SlimScreen
	{
		public const int SalesDays = 30;
		private readonly Guid catalogGuidId;

		/// <summary>
		/// CurrentCatalog is set here before Load, so the product can show at once; Load replaces
		/// it with the copy it reads.
		/// </summary>
		public CatalogOfferViewModel(Catalog catalog)
			: this(catalog.GuidId)
		{
			CurrentCatalog.Value = catalog;
		}

		public CatalogOfferViewModel(Guid catalogGuidId)
		{
			this.catalogGuidId = catalogGuidId;
			DisplayName = "Предложения";
		}

		public NotifyValue<Catalog> CurrentCatalog { get; set; }
		public NotifyValue<List<CatalogStocksForProducerLine>> Items { get; set; }
		public NotifyValue<CatalogStocksForProducerLine> CurrentItem { get; set; }

		public override async Task Load()
		{
			// Counts from midnight SalesDays days back, so the window holds thirty whole days plus
			// today so far.
			var since = DateTime.Today.AddDays(-SalesDays);
			var (catalog, items) = await Query(s => {
				// First throws when no catalog has this id.
				var current = s.Query<Catalog>().Fetch(x => x.Name).First(x => x.GuidId == catalogGuidId);
				var nameId = current.Name?.Id;
				// An entry without a name counts as its own only synonym.
				var ids = nameId == null
					? new List<Guid> { catalogGuidId }
					: s.Query<Catalog>().Where(x => x.Name.Id == nameId).Select(x => x.GuidId).ToList();
				var stocks = s.Query<Stock>().Where(x => ids.Contains(x.CatalogGuidId) && x.Quantity > 0).ToList();
				var sales = s.Query<CheckLine>()
					.Where(x => x.Doc.Date >= since && x.Doc.CheckType == CheckType.SaleBuyer && ids.Contains(x.Stock.CatalogGuidId))
					.Select(x => new { x.Stock.ProducerId, x.Quantity })
					.ToList();
				// Only producers with positive stock get a line, so sales of a producer with none
				// left are dropped. The average is the producer's sold quantity divided by
				// SalesDays, however many days had sales.
				var lines = stocks.GroupBy(x => x.ProducerId)
					.Select(x => new CatalogStocksForProducerLine {
						ProducerId = x.Key,
						Producer = x.Select(y => y.ProducerName).FirstOrDefault(y => !String.IsNullOrEmpty(y)),
						Quantity = x.Sum(y => y.Quantity),
						RetailSum = x.Sum(y => y.Quantity * y.RetailCost),
						Multiplicity = x.Max(y => y.Multiplicity),
						DailyAverageSales = sales.Where(y => y.ProducerId == x.Key).Sum(y => y.Quantity) / SalesDays,
					})
					.OrderBy(x => x.Producer)
					.ToList();
				return (current, lines);
			});
			CurrentCatalog.Value = catalog;
			DisplayName = "Предложения: " + catalog.FullName;
			Items.Value = items;
		}
	}
}
