/*
 * Lists internet orders built from available stock at the current address, filters them by a
 * search term, shows the stock lines of the selected order, and lets the user pick an order or
 * turn it into a return or reassessment document. Load groups stocks that carry an order id into
 * orders, keeps them in the orders field and publishes them to Items. The search subscription
 * re-filters that same field, and each change of CurrentItem refills Lines. Return and Posting
 * each create and post a document, then call Load again to rebuild the list.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class InternetOrders : SlimScreenWithAddress, ICancelable
	{
		public InternetOrders()
		{
			DisplayName = "Интернет заказ";
			// Starts true so that any close other than a completed EnterItem counts as a cancel.
			WasCancelled = true;

			SearchBehavior = new SearchBehavior(this, 3);
			SearchBehavior.ActiveSearchTerm
				.Select(t => {
					// A blank term shows every order; otherwise the term is matched as a
					// case-insensitive substring of the number or phone. For example, "123"
					// matches number "A-1234". A null Number or Phone gives a null comparison,
					// which is false, so that field never matches.
					if (String.IsNullOrWhiteSpace(t))
						return orders;
					t = t.Trim();
					return orders.Where(x =>
							x.Number?.IndexOf(t, StringComparison.CurrentCultureIgnoreCase) >= 0
							|| x.Phone?.IndexOf(t, StringComparison.CurrentCultureIgnoreCase) >= 0)
						.ToArray();
				})
				.Subscribe(Items);

			// Each change of the current item reloads Lines from that order's stocks, or an empty
			// array when nothing is selected.
			CurrentItem.SelectMany(_ => RxQuery(
					IsAsyncOperationInProgress,
					s => CurrentItem.HasValue ? CurrentItem.Value.Stocks : new Stock[0],
					ErrorHanding.None))
				.Subscribe(Lines);
		}

		public SearchBehavior SearchBehavior { get; set; }

		public NotifyValue<InternetOrder[]> Items { get; set; }
		public NotifyValue<Stock[]> Lines { get; set; }
		public NotifyValue<InternetOrder> CurrentItem { get; set; }
		public NotifyValue<bool> CanReturn { get; set; }
		public NotifyValue<bool> CanPosting { get; set; }
		public bool WasCancelled { get; private set; }

		InternetOrder[] orders;
		public override async Task Load()
		{
			// Write permissions are read again on every Load and published as CanPosting and
			// CanReturn.
			var hasReassessmentDocPermission = Login.HasWritePermission(PermissionItem.ReassessmentDoc);
			var hasRetToSuppPermission = Login.HasWritePermission(PermissionItem.ReturnToSupplier);
			CanPosting.Value = hasReassessmentDocPermission;
			CanReturn.Value = hasRetToSuppPermission;

			var stocks = await Query(s =>
				Stock.AvailableStocks(s, Address)
					.Where(x => x.InternetOrderId != null)
					.ToArray());

			// Stocks sharing an order id but differing in phone or document date become separate
			// orders.
			orders = stocks
				.GroupBy(x => Tuple.Create(x.InternetOrderId, x.InternetOrderPhone, x.DocumentDate))
				.Select(x => new InternetOrder(
					x.Key.Item1,
					x.Key.Item2,
					x.ToArray(),
					x.Key.Item3))
				.OrderByDescending(x => x.DocumentDate)
				.ToArray();
			Items.Value = orders;
		}

		public void Enter()
		{
			Enqueue(() => EnterItem());
		}

		public async Task EnterItem()
		{
			if (CurrentItem.Value == null)
				return;
			await using (var db = await OpenSessionAsync()) {
				// The warning is read and its session committed before any dialog opens.
				// Cancelling the warning leaves the screen open with WasCancelled still true.
				var warning = await CurrentItem.Value.GetWarning(db);
				await db.Commit();
				if (warning != null) {
					var dialog = new OrderWarning(warning);
					await ExecuteAsync(new DialogResult(dialog));
					if (dialog.WasCancelled)
						return;
				}
				WasCancelled = false;
				TryClose();
			}
		}

		public async Task Return()
		{
			if (CurrentItem.Value == null)
				return;
			var order = CurrentItem.Value;
			if (!Confirm($"Сформировать возврат по интернет заказу №{order.Number}?"))
				return;

			var dlg = new FillSupplierPostDateForReturnDoc();
			await Dialog(dlg);

			var doc = await Session(s => order.CreateReturnDocAndPost(
				s, Address, App, Login, dlg.SupplierPostDate.Value.Value));
			Manager.Notify($"Создан документ возврат поставщику {doc.NumberDoc}");
			// Rebuilds orders from the available stocks after the return is posted.
			await Load();
		}

		public async Task Posting()
		{
			if (CurrentItem.Value == null)
				return;
			var order = CurrentItem.Value;
			if (!Confirm($"Оприходовать товары по интернет-заказу №{order.Number}?"))
				return;

			// The document is created and posted in one session, and the marking actions are
			// written in a second one.
			ReassessmentDoc doc = await Session(s => order.CreateReassembleDocAndPost(s, Address, Login));
			await using var db = await OpenSessionAsync();
			foreach (var line in doc.Lines) {
				// Each document line is mapped back to its source stock by id; First throws if no
				// stock matches.
				var srcStock = order.Stocks.First(x => x.Id == line.SrcStock.Id);
				if (srcStock.IsMarking) {
					var sgtins = await srcStock.GetSgtins(db);
					var sgtinCodes = sgtins.Select(x => x.Code).ToList();
					// Confirm actions are made only for marked stocks that have at least one code.
					if (sgtinCodes.Any())
						await SgtinAction.CreateConfirmSgtinActionsForDocLine(db, doc, line, sgtinCodes);
				}
			}

			// A single commit covers the marking actions for all lines.
			await db.Commit();
			Manager.Notify($"Создан документ переоценки {doc.NumberDoc}");
			await Load();
		}
	}
}
