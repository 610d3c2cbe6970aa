/*
 * Shows one stored check with its lines and, for the selected line, its SGTIN codes, and offers
 * two print forms. On initialize three reactive queries run: the check header with its address and
 * cards, the check's lines, and the SGTINs of the current line, which reload whenever the
 * selection changes. Printing builds a document from the loaded Lines and Header and opens a
 * preview.
 */
using System;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using Caliburn.Micro;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NHibernate.Linq;
using System.Reactive.Linq;
using System.Windows.Controls;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class CheckDetails : SlimScreen, IPrintable
	{
		/// <summary>
		/// Set only by the Guid constructor; every query below filters on it.
		/// </summary>
		private Guid id;

		public CheckDetails()
		{
			DisplayName = "Чек";
			// Starts as an empty list so bindings and printing see no lines, not null, until the
			// query returns.
			Lines = new NotifyValue<IList<CheckLine>>(new List<CheckLine>());
			PrintMenuItems.Add(new MenuItem {Header = DisplayName});
			PrintMenuItems.Add(new MenuItem {
				Header = "Товарный чек",
				Command = new Command(PrintSalesReceipt)
			});
		}

		public CheckDetails(Guid id)
			: this()
		{
			this.id = id;
		}

		public NotifyValue<Check> Header { get; set; }

		public NotifyValue<CheckLine> CurrentLine { get; set; }
		public NotifyValue<IList<CheckLine>> Lines { get; set; }
		public NotifyValue<IList<CheckLineSgtin>> Sgtins { get; set; }
		public NotifyValue<string> DiscountCard { get; set; }
		public NotifyValue<string> BonusCard { get; set; }
		protected override void OnInitialize()
		{
			base.OnInitialize();
			RxQuery(s => s.Query<Check>()
					.Fetch(x => x.Address)
					.Fetch(x => x.BonusCard)
					.Fetch(x => x.DiscountCard)
					.FirstOrDefault(y => y.Id == id))
				.Subscribe(Header);

			RxQuery(x => x.Query<CheckLine>()
				.Where(y => y.Doc.Id == id)
				.Fetch(y => y.Stock)
				.Fetch(y => y.Doc)
				.ToList()
				.ToObservableCollection())
				.Subscribe(Lines);

			// Each CurrentLine change runs a new query; with no line selected an empty list is
			// published, clearing Sgtins, and query errors are not shown.
			CurrentLine.SelectMany(_ =>
				RxQuery(IsAsyncOperationInProgress, s => {
					if (!CurrentLine.HasValue)
						return new List<CheckLineSgtin>();

					return s.Query<CheckLineSgtin>()
						.Where(x => x.CheckLine.Id == CurrentLine.Value.Id)
						.ToList();
				}, ErrorHanding.None))
			.Subscribe(Sgtins);
		}

		public IEnumerable<IResult> TruePrint()
		{
			var document = new CheckDetailsDocument(Lines.Value.ToArray(), Header.Value);
			return Preview(DisplayName, document);
		}

		public override PrintResult Print()
		{
			// Starts the preview coroutine without waiting for it and returns null instead of a
			// PrintResult.
			Coroutine.BeginExecute(TruePrint().GetEnumerator());
			return null;
		}

		public IEnumerable<IResult> PrintSalesReceipt()
		{
			// Uses the waybill settings of the check's own address; First throws if no settings
			// entry matches, and Header must already be loaded.
			var docSettings = Settings.Value.Waybills.First(x => x.BelongsToAddress.Id == Header.Value.Address.Id);
			var document = new SalesReceiptDocument(Lines.Value.ToArray(), Header.Value, docSettings);
			return Preview("Товарный чек", document);
		}
	}
}
