/*
 * Searches lines of internal-movement documents inside a date window and opens the document of the
 * chosen line. Each value of SearchBehavior.ActiveSearchTerm runs one query, whose result replaces
 * Lines. The query takes only non-hidden documents dated from begin up to, but not including, end,
 * and may narrow them by serial number or product. CurrentLine drives CanEnterLine, and EnterLine
 * opens the document of the line that is current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using DrateMex.Net.Client.Views.Inventory;
using Common.Tools;
using Microsoft.Win32;
using NHibernate.Linq;
using ReactiveUI;
using InventoryDocType = DrateMex.Contract.InventoryDocType;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class DisplacementLineSearch : SlimScreen
	{
		private DateTime begin;
		private DateTime end;

		public DisplacementLineSearch(DateTime begin, DateTime end)
		{
			DisplayName = "Поиск товара в документах внутреннего перемещения";
			this.begin = begin;
			this.end = end;
			SearchBehavior = new SearchBehavior(this, 3);
			// CanEnterLine is true only while a line is selected, which matches the null guard in
			// EnterLine.
			CurrentLine.Select(x => x != null)
				.Subscribe(CanEnterLine);
		}

		public SearchBehavior SearchBehavior { get; set; }
		public NotifyValue<DisplacementLine> CurrentLine { get; set; }
		public NotifyValue<bool> CanEnterLine { get; set; }
		public NotifyValue<List<DisplacementLine>> Lines { get; set; }

		protected override void OnInitialize()
		{
			base.OnInitialize();
			SearchBehavior.ActiveSearchTerm
				.SelectMany(v => RxQuery(IsAsyncOperationInProgress, s => {
					// The window is half-open, so a document dated exactly at end is left out.
					var query = s.Query<DisplacementLine>()
						.Where(l => l.Doc.Date >= begin && l.Doc.Date < end && !l.Doc.Hidden);
					var term = SearchBehavior.ActiveSearchTerm.Value;
					// A null or empty term leaves the query unfiltered, so every line in the
					// window is listed.
					if (!string.IsNullOrEmpty(term))
						query = query.Where(m => m.SerialNumber.Contains(term) || m.Product.Contains(term));
					// Each document's Address and DstAddress are fetched in the same query as the
					// lines, ordered by product.
					var data = query.OrderBy(l => l.Product)
						.Fetch(l => l.Doc)
							.ThenFetch(x => x.Address)
						.Fetch(l => l.Doc)
							.ThenFetch(x => x.DstAddress)
						.ToList();
					return data;
				}, ErrorHanding.None))
				.Subscribe(Lines);
		}

		public void EnterLine()
		{
			if (CurrentLine.Value == null)
				return;
			Shell.OpenDoc(CurrentLine.Value.Doc.Id, InventoryDocType.InternalMovement);
		}
	}
}
