/*
 * Builds the marking lines for this screen from unpacking or second-inventory document lines read
 * through a stateless NHibernate session, and defines the per-line model that compares scanned
 * codes with the expected count. Both loaders keep only lines of the current Doc whose stock has a
 * Gtin and a KatMark other than 2. Each row goes through the MarkingLine(BaseLine) constructor,
 * and the projection then overrides some fields. MarkingLine raises change notifications so that
 * Confirmed follows CountSgtins.
 */
using System;
using System.Linq;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Offers;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.ViewModels.Waybills;
using Common.Tools;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI.Legacy;
using Application = System.Windows.Application;

namespace DrateMex.Net.Client.ViewModels.Waybills
{
	public partial class Marking : SlimScreen, IBarcodeRawAware
	{
		private MarkingLine[] LoadUnpackingLine(IStatelessSession s)
		{
			// Unpacking lines take Gtin, Stock and Unit from SrcStock, replacing the stock the
			// constructor found; IsPosted is true only for a closed document.
			return s.Query<UnpackingLine>()
				.Fetch(x => x.Doc)
				.ThenFetch(x => x.Address)
				.Fetch(x => x.SrcStock)
				.Where(x => x.Doc.Id == Doc.Id
					&& x.SrcStock.Gtin != null
					&& x.SrcStock.KatMark != 2)
				.OrderBy(x => x.Product)
				.Select(x => new MarkingLine(x) {
					Gtin = x.SrcStock.Gtin,
					TypeDoc = TypeDoc,
					Stock = x.SrcStock,
					Unit = x.SrcStock.Unit,
					IsPosted = x.Doc.Status == DocStatus.Closed,
				}).ToArray();
		}

		private MarkingLine[] LoadInventory2Line(IStatelessSession s)
		{
			var query = s.Query<Inventory2Line>()
				.Fetch(x => x.Doc)
				.ThenFetch(x => x.Address)
				.Fetch(x => x.Stock)
				.Where(x => x.Doc.Id == Doc.Id
					&& x.Stock.Gtin != null
					&& (x.FactQuantity != 0 || x.Stock.IsStrictMarking)
					&& x.Stock.KatMark != 2);
			// When _stock is set, only lines of that one stock are loaded.
			if (_stock != null)
				query = query.Where(x => x.Stock.Id == _stock.Id);
			// Lines whose FactQuantity equals Quantity get key 1 and sort last, so mismatched
			// lines come first; each group is then ordered by product.
			return query.OrderBy(x => x.FactQuantity == x.Quantity ? 1 : 0)
				.ThenBy(x => x.Product)
				.Select(x => new MarkingLine(x) {
					Quantity = (int)x.FactQuantity,
					IsPosted = x.Doc.Status == DocStatus.Closed
				}).ToArray();
		}

		public class MarkingLine : BaseNotify
		{
			public MarkingLine()
			{
			}

			public MarkingLine(BaseLine line)
			{
				Id = line.Id;
				Product = line.Product;
				Producer = line.Producer;
				SerialNumber = line.SerialNumber;
				TypeDoc = TypeDoc;
				Document = line;
				Exp = line.Exp;
				Cost = line.RetailCost;
				// The cast truncates, so a quantity of 2.7 becomes 2.
				Quantity = (int)line.Quantity;
				Multiplicy = line.Multiplicity;
				// Null cost or rate counts as 0; for example, cost 100 with Nds 20 gives 20.00.
				Vat = Math.Round((line.RetailCost ?? 0) * (line.Nds ?? 0) / 100, 2);
				var stock = line.GetStock();
				Gtin = stock.Gtin;
				Stock = stock;
				Unit = stock.Unit;
				TypeDoc = line.Owner.GetDocType();
			}

			public Guid Id { get; set; }
			public string Product { get; set; }
			public string Producer { get; set; }
			public string SerialNumber { get; set; }

			private string _gtin;

			public string Gtin
			{
				get => _gtin;
				set => OnPropertyChanged(ref _gtin, value);
			}

			public string EAN13 { get; set; }
			public InventoryDocType TypeDoc { get; set; }
			public BaseLine Document { get; set; }
			public Stock Stock { get; set; }
			public DateTime? Exp { get; set; }

			public string Unit { get; set; }
			public decimal? Cost { get; set; }
			public int Quantity { get; set; }
			public int Multiplicy { get; set; }
			public bool IsNotValidUnpacked { get; set; }
			public bool IsPosted { get; set; }

			private int _countSgtins;

			public int CountSgtins
			{
				get => _countSgtins;
				set
				{
					OnPropertyChanged(ref _countSgtins, value);
					// Confirmed is computed from CountSgtins, so it is announced here to refresh
					// bindings.
					OnPropertyChanged(nameof(Confirmed));
				}
			}
			public int AllCountSgtins { get; set; }
			public decimal? Vat { get; set; }

			[Style(Description = "Отсканированные КИЗ")]
			public virtual bool Confirmed => (Stock?.Unpacked == true ? 1 : Quantity) == CountSgtins;
			/// <summary>
			/// Goes negative once more codes are scanned than expected.
			/// </summary>
			public virtual int CountSgtinsNeedConfirmed => (Stock?.Unpacked == true ? 1 : Quantity) - CountSgtins;

			[Style(Description = "Лишние КИЗ")]
			public virtual bool ExceedingSgtins => Quantity < CountSgtins;
			[Style]
			public virtual bool DoubleSgtins { get; set; }

			public virtual string DisplayQuantity
			{
				get
				{
					// With Quantity 3 and Multiplicy 10 the result is "3/10"; a multiplicity of 1
					// or less shows "3".
					if (Multiplicy <= 1)
						return Quantity.ToString("0.##");

					return $"{Quantity:0.##}/{Multiplicy:0.##}";
				}
			}
		}

		public class ResponseSgtinActions
		{
			public SgtinAction[] DeleteDublSgtinActionsInServer { get; set; }
		}
	}

}
