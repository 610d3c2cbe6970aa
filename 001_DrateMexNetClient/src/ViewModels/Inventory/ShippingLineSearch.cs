/*
 * Searches shipping lines of non-hidden documents dated within [begin, end), filters them by
 * serial number or product, and opens the selected line's document. Each active search term
 * emitted runs a query through RxQuery, and its list replaces Lines. CanEnterLine follows
 * CurrentLine, and EnterLine uses that selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class ShippingLineSearch : SlimScreen
	{
		public ShippingLineSearch(DateTime begin, DateTime end)
		{
			DisplayName = "Поиск товара в расходных накладных";
			this.begin = begin;
			this.end = end;

			SearchBehavior = new SearchBehavior(this, 3);
			// This is true while a line is selected, so entering is only enabled when there is a
			// selection.
			CurrentLine.Select(x => x != null).Subscribe(CanEnterLine);
		}

		public SearchBehavior SearchBehavior { get; set; }

		public NotifyValue<ShippingLine> CurrentLine { get; set; }
		public NotifyValue<bool> CanEnterLine { get; set; }
		public NotifyValue<List<ShippingLine>> Lines { get; set; }

		private DateTime begin;
		private DateTime end;

		protected override void OnInitialize()
		{
			base.OnInitialize();
			SearchBehavior.ActiveSearchTerm.SelectMany(v => RxQuery(
					IsAsyncOperationInProgress, s => {
						// The end date is exclusive, so a document dated exactly at end is left
						// out.
						var query = s.Query<ShippingLine>().Where(l => l.Doc.Date >= begin && l.Doc.Date < end && !l.Doc.Hidden);
						var term = SearchBehavior.ActiveSearchTerm.Value;
						// A null or empty term adds no text filter, so every line in the range is
						// returned.
						if (!String.IsNullOrEmpty(term)) {
							query = query.Where(m => m.SerialNumber.Contains(term) || m.Product.Contains(term));
						}

						// Each ThenFetch follows a single path from Doc, so Fetch(Doc) is repeated
						// to load all three related entities.
						var result = query.OrderBy(l => l.Product)
							.Fetch(l => l.Doc)
							.ThenFetch(d => d.ShipTo)
							.Fetch(l => l.Doc)
							.ThenFetch(d => d.ShipToAddress)
							.Fetch(l => l.Doc)
							.ThenFetch(x => x.Address)
							.ToList();
						return result;
					}, SlimScreen.ErrorHanding.None))
				.Subscribe(Lines);
		}

		public void EnterLine()
		{
			if (CurrentLine.Value == null)
				return;
			Shell.OpenDoc(CurrentLine.Value.Doc.Id, Contract.InventoryDocType.ShippingInvoice);
		}
	}
}
