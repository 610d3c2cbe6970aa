using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// The lookups of a scanned code: lots of the address by barcode, by the address's own barcodes, by a known
	/// product of the catalogue, and a discount card by its number.
	/// </summary>
	public partial class Frontend
	{
		/// <summary>
		/// A lot found for a scanned code.
		/// </summary>
		public class StockMatch
		{
			public StockMatch(Stock stock)
			{
				Stock = stock;
			}

			public Stock Stock { get; }
		}

		/// <summary>
		/// Price limits of the cash desk.
		/// </summary>
		public static class Markup
		{
			// Markup percent above which a price is not allowed (none by default).
			public const decimal MaxMarkup = 0;
		}

		/// <summary>
		/// Lookups by the code the scanner typed in.
		/// </summary>
		public static class Keyboard
		{
			/// <summary>
			/// Lots of the address with this barcode, the earliest expiry first. The check carries the price limits;
			/// a lot keeps its own retail cost, so they do not narrow the search.
			/// </summary>
			public static List<StockMatch> Find(IStatelessSession session, string barcode, Address address, Check check)
			{
				if (String.IsNullOrEmpty(barcode))
					return new List<StockMatch>();
				return Stock.AvailableStocks(session, address)
					.Where(x => x.Barcode == barcode)
					.OrderBy(x => x.Exp)
					.ToList()
					.Select(x => new StockMatch(x))
					.ToList();
			}

			/// <summary>
			/// Lots of the address of the barcode's product from any producer (the scanned producer has none).
			/// </summary>
			public static Stock[] Find(IStatelessSession session, BarcodeProducts barcodeProduct, Address address, Check check,
				bool loadPriceWithLeaders)
			{
				var productId = barcodeProduct.Product.GuidId;
				return Stock.AvailableStocks(session, address)
					.Where(x => x.ProductGuidId == productId)
					.OrderBy(x => x.Exp)
					.ToArray();
			}

			/// <summary>
			/// The catalogue's product with this barcode, null when the code is not a known product.
			/// </summary>
			public static BarcodeProducts Match(IStatelessSession session, string barcode)
			{
				if (String.IsNullOrEmpty(barcode))
					return null;
				return session.Query<BarcodeProducts>()
					.Fetch(x => x.Product)
					.Fetch(x => x.Producer)
					.Where(x => x.Barcode == barcode)
					.ToList()
					.FirstOrDefault();
			}
		}

		/// <summary>
		/// Lookup by the barcodes the pharmacy printed itself (CustomBarcode): the lots of their product, or of
		/// their catalogue item when no product is set.
		/// </summary>
		public static class NSSelector
		{
			public static List<StockMatch> Find(ISession session, string barcode, Address address, Check check)
			{
				var customBarcodes = session.Query<CustomBarcode>()
					.Where(x => x.Barcode == barcode && (x.Address == null || x.Address == address))
					.ToList();
				var productIds = customBarcodes.Where(x => x.ProductGuidId != null).Select(x => x.ProductGuidId.Value).ToArray();
				var catalogIds = customBarcodes.Where(x => x.ProductGuidId == null && x.CatalogGuidId != null)
					.Select(x => x.CatalogGuidId.Value).ToArray();
				if (productIds.Length == 0 && catalogIds.Length == 0)
					return new List<StockMatch>();
				return session.Query<Stock>()
					.Where(x => x.Address == address && !x.Hidden && x.Status == StockStatus.Available && x.Quantity > 0)
					.Where(x => productIds.Contains(x.ProductGuidId) || catalogIds.Contains(x.CatalogGuidId))
					.OrderBy(x => x.Exp)
					.ToList()
					.Select(x => new StockMatch(x))
					.ToList();
			}
		}

		public static class DiscountCardHelper
		{
			/// <summary>
			/// The discount card with this number, null when there is none; an expired card is refused.
			/// </summary>
			public static DiscountCard CheckDiscountCard(IStatelessSession session, string barcode)
			{
				var card = DiscountCard.Find(session, barcode);
				if (card != null && !card.IsValid)
					throw new EndUserException($"Срок действия дисконтной карты {barcode} истек");
				return card;
			}
		}
	}
}
