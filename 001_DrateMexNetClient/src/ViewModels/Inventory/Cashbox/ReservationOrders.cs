/*
 * Shows the online reservation orders for the current address in a cashbox screen. Orders come
 * from a GraphQL reservation service and are filtered locally by search text, date range and
 * status. Load fetches all orders, marks as purchased those matched by a recent sale check in the
 * local database, and caches them in Orders. Display rebuilds Items from that cache whenever the
 * search, the dates or the status filter change. Selecting an order updates the command flags and,
 * after a throttle, loads stock for its visible lines. Status changes go through Mutate, and
 * Purchase closes the screen with EnterOrder set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.Views;
using Caliburn.Micro;
using Common.Tools;
using GraphQL;
using GraphQL.Client.Http;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory.Cashbox
{
	public class ReservationOrders : SlimScreenWithAddress, ICancelable
	{
		/// <summary>
		/// Each member is matched against one or more server status strings in Display, and its
		/// description is the label in the status filter; SENTED_ACCEPTED covers both SENTED and
		/// ACCEPTED.
		/// </summary>
		public enum StatusDocs
		{
			[Description("Оформлен, Принят аптекой")]
			SENTED_ACCEPTED,
			[Description("Частично принят аптекой")]
			PARTIALLYACCEPTED,
			[Description("В процессе сборки")]
			PACKING,
			[Description("Готов к выдаче")]
			PACKED,
			[Description("Выкуплен")]
			PURCHASED,
			[Description("Отменен аптекой")]
			DISBANDED,
			[Description("Отменен покупателем")]
			CANCELLED_BY_USER,
			[Description("Отменен административно")]
			CANCELLEDADMINISTRATIVELY
		}

		public ReservationOrders()
		{
			DisplayName = "Интернет заказы yaVapteke.ru";
			WasCancelled = false;
			EnterOrder = false;
			SearchText.Value = "Поиск по номеру заказа или телефона";

			// The default window is the last three days up to today, and the whole End day is
			// included because Display compares against End plus one day.
			Begin.Value = DateTime.Today.AddDays(-3);
			End.Value = DateTime.Today;
			if (ShowAllDate.Value) {
				Begin.Value = DateTime.MinValue;
				End.Value = DateTime.Now.AddDays(1);
			}

			// The filter starts with SENTED_ACCEPTED, PARTIALLYACCEPTED and PACKED selected, taken
			// from _defaultFilter.
			StatusFilter.Value = SelectableHelper.FromEnum<StatusDocs>(_defaultFilter);

			SearchText
				.Changed()
				.Subscribe(x => {
					// Refiltering starts only at three characters, so typing "12" changes nothing,
					// while clearing the box shows all orders again.
					if (string.IsNullOrEmpty(SearchText.Value) || SearchText.Value.Length > 2) {
						Display(SearchText.Value);
					}
				});

			CurrentItem
				.Subscribe(x => {
					// Each flag comes from the selected order's own capability property; with no
					// selection every flag is false.
					CanEnter.Value = x?.CanEnter ?? false;
					CanConfirmAssembled.Value = x?.CanAssemble ?? false;
					CanCancelOrder.Value = x?.CanCancel ?? false;
					CanConfirmDisassembled.Value = x?.CanDisassemble ?? false ;
					CanPrintOrder.Value = x != null;
				});

			CurrentItem
				.Throttle(Consts.ScrollLoadTimeout, UiScheduler)
				//что бы список сбрасывался сразу а отображался с задержкой
				.SelectMany(item => {
					// An empty selection gives an empty line list.
					if (item == null)
						return Observable.Return(new List<ReservationLine>());
					// An order that can be accepted switches to ACCEPTED locally and on the server
					// as soon as it is shown; the request is not awaited and its outcome only goes
					// to the log.
					if (item.CanAccept) {
						item.Status = "ACCEPTED";
						Util.LogResult(RawMutate(item.GuidId, "ACCEPTED", Shell.CancelDisposable.Token));
					}
					return RxQuery(IsAsyncOperationInProgress, s => {
						// This reads CurrentItem again instead of item, so if the selection
						// changed in the meantime, the newer order's lines are loaded; lines with
						// Hidden other than 0 are left out and get no stock.
						if (CurrentItem.Value == null)
							return new List<ReservationLine>();
						CurrentItem.Value.Lines.Where(x => x.Hidden == 0).Each(l => l.LoadStock(s));
						return CurrentItem.Value.Lines.Where(x => x.Hidden == 0).ToList();
					}, ErrorHanding.None);
				})
				.Subscribe(Lines);

			// Each change of dates or of the all-dates flag calls Display with no search text, so
			// an active search is dropped from the list.
			Begin.Subscribe(x => Display());
			End.Subscribe(x => Display());
			ShowAllDate.Subscribe(x => Display());

			StatusFilter
				.FilterChanged()
				.Subscribe(x => Display());
		}

		/// <summary>
		/// Created in OnInitialize, or by the statistics and unreserved-quantity methods, only when
		/// it is still null.
		/// </summary>
		public GQLClient ReservationClient;
		public NotifyValue<List<ReservationOrder>> Items { get; } = new NotifyValue<List<ReservationOrder>>(new List<ReservationOrder>());
		public NotifyValue<List<ReservationLine>> Lines { get; } = new NotifyValue<List<ReservationLine>>(new List<ReservationLine>());
		public NotifyValue<ReservationOrder> CurrentItem { get; } = new NotifyValue<ReservationOrder>();
		public NotifyValue<bool> CanEnter { get; } = new NotifyValue<bool>();
		public NotifyValue<bool> CanConfirmAssembled { get; } = new NotifyValue<bool>();
		public NotifyValue<bool> CanCancelOrder { get; } = new NotifyValue<bool>();
		public NotifyValue<bool> CanConfirmDisassembled { get; } = new NotifyValue<bool>();
		public NotifyValue<bool> CanPrintOrder { get; } = new NotifyValue<bool>();
		public NotifyValue<DateTime> Begin { get; set; } = new NotifyValue<DateTime>();
		public NotifyValue<DateTime> End { get; set; } = new NotifyValue<DateTime>();
		public NotifyValue<bool> ShowAllDate { get; set; } = new NotifyValue<bool>();
		public NotifyValue<IList<Selectable<StatusDocs>>> StatusFilter { get; set; } = new NotifyValue<IList<Selectable<StatusDocs>>>();
		public NotifyValue<string> SearchText { get; set; } = new NotifyValue<string>();
		/// <summary>
		/// Unfiltered orders from the last Load, kept in step by Mutate; Display filters them into
		/// Items.
		/// </summary>
		private List<ReservationOrder> Orders;
		
		public bool WasCancelled { get; private set; }
		/// <summary>
		/// Set to true by Purchase just before the screen closes.
		/// </summary>
		public bool EnterOrder { get; set; }


		protected override void OnInitialize()
		{
			base.OnInitialize();

			if (ReservationClient == null) {
				// The remote configuration is taken from the shell's own GraphQL client.
				ReservationClient = new GQLClient(
					GQLClientType.Reservation,
					Login,
					App,
					(Client.Models.Settings)Settings,
					() =>Shell.GQLClient.GetRemoteConfig()) {
					ErrorMessage = "Операция над заказом завершилась ошибкой",
					EndUserError = true,
				};
			}
		}

		public override async Task Load()
		{
			// The query text declares no variables, so the address restriction is applied on the
			// client by the Where below.
			var response = await ApiQuery<ReservationOrdersResponse>(@"
query {
    orders {
		" + fields + @"
	}
}", new { addressId = Address.Id });
			// Orders that need processing come first, then the newest; PrepareOrders sorts the
			// same way again.
			var item = await PrepareOrders(response.Orders
						.OrderByDescending(x => x.IsProcessingRequired)
						.ThenByDescending(x => x.Date)
						.Where(x => x.AddressId == Address.Id)
						.ToList());
			Orders = item;
			Display();
		}

		/// <summary>
		/// All reads here share the screen's CloseCancellation token.
		/// </summary>
		private async Task<T> ApiQuery<T>(string query, object variables)
		{
			return await ReservationClient.GraphQLQuery<T>(new GraphQLRequest {
					Query = query,
					Variables = variables
				},
				CloseCancellation.Token);
		}

		/// <summary>
		/// Statuses are changed in place on the passed order objects, and a new sorted list is
		/// returned.
		/// </summary>
		private async Task<List<ReservationOrder>> PrepareOrders(IEnumerable<ReservationOrder> orders)
		{
			if (orders == null)
				return  new List<ReservationOrder>();

			//Ищем по выкупленным заказам по сроку давности что бы потом откоректировть статус заказа
			var canPurchasedOrders = orders
				.Where(i => i.CanPurchase)
				.Select(i => i.GuidId)
				.ToList();
			//проверям так же каждый заказ на выкупленность в базе

			var checksQ = await Query(x => Check.Query(x)
				.Where(i => i.Address == Address)
				.Where(i => !i.Hidden
					&& i.CheckType == CheckType.SaleBuyer
					&& i.Date > DateTime.Now.AddDays(-30)
					&& i.ReservationId.HasValue
					&& canPurchasedOrders.Contains(i.ReservationId.Value))
				.ToList());
			// The checks are the visible SaleBuyer checks of this address from the last 30 days
			// whose ReservationId is a purchasable order; grouping by ReservationId gives one key
			// per order, so several checks still mark an order once.
			var checks = checksQ.GroupBy(x => x.ReservationId.Value).ToDictionary(x => x.Key);
			foreach (var order in orders) {
				if (checks.ContainsKey(order.GuidId)) {

					// Only the local copy changes, not the server status; for example, a
					// purchasable order with a matching check from ten days ago is shown as
					// PURCHASED.
					order.Status = "PURCHASED";
					order.StatusDescription = "Завершен";
				}
			}
			return orders
				.OrderByDescending(x => x.IsProcessingRequired)
				.ThenByDescending(x => x.Date)
				.ToList();
		}

		public List<ReservationOrder> Display(string search = "")
		{
			// With nothing cached, Items is cleared and an empty list is returned.
			if (Orders == null || (Orders != null && !Orders.Any())) {
				Items.Value = new List<ReservationOrder>();
				return new List<ReservationOrder>();
			}

			IQueryable<ReservationOrder> query;
			if (!string.IsNullOrWhiteSpace(search)) {
				search = search.Trim();
				// This is a case-insensitive substring match on the order number or the customer
				// phone, so "45" matches number 12345, and an order without a phone can still
				// match by number.
				query = Orders
					.Where(x => x.Number.ToString()?.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
					|| x.CustomerPhone?.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0)
					.AsQueryable();
			}
			else
				query = Orders.AsQueryable();

			// With ShowAllDate, Begin and End are ignored and everything before tomorrow is kept.
			// Otherwise Begin is exclusive and the End day is included: Begin on the 1st and End
			// on the 4th keep dates after midnight of the 1st and before midnight of the 5th.
			if (ShowAllDate.Value) {
				query = query.Where(x => x.Date > DateTime.MinValue
					&& x.Date < DateTime.Now.AddDays(1));
			} else {
				query = query.Where(x => x.Date > Begin.Value
					&& x.Date < End.Value.AddDays(1));
			}


			if (StatusFilter.IsFiltred()) {
				var types = StatusFilter.GetValues();
				// An active filter with nothing selected yields an empty list rather than an
				// unfiltered one.
				if (!types.Any()) {
					Items.Value = new List<ReservationOrder>();
					return new List<ReservationOrder>();
				}

				// Each selected status adds an Or branch comparing the raw server status string.
				var predicate = PredicateBuilder.Predicate<ReservationOrder>(query);
				if (types.Contains(StatusDocs.SENTED_ACCEPTED))
					predicate = predicate.Or(x => x.Status == "SENTED").Or(x => x.Status == "ACCEPTED");
				if (types.Contains(StatusDocs.PARTIALLYACCEPTED))
					predicate = predicate.Or(x => x.Status == "PARTIALLYACCEPTED");
				if (types.Contains(StatusDocs.PACKING))
					predicate = predicate.Or(x => x.Status == "PACKING");
				if (types.Contains(StatusDocs.PACKED))
					predicate = predicate.Or(x => x.Status == "PACKED");
				if (types.Contains(StatusDocs.PURCHASED))
					predicate = predicate.Or(x => x.Status == "PURCHASED");
				if (types.Contains(StatusDocs.DISBANDED))
					predicate = predicate.Or(x => x.Status == "DISBANDED");
				if (types.Contains(StatusDocs.CANCELLED_BY_USER))
					predicate = predicate	.Or(x => x.Status == "CANCELLED_BY_USER");
				if (types.Contains(StatusDocs.CANCELLEDADMINISTRATIVELY))
					predicate = predicate.Or(x => x.Status == "CANCELLEDADMINISTRATIVELY");
				query = query.Where(predicate);
			}

			// The result is stored in Items and also returned.
			Items.Value = query.ToList();
			return Items.Value;
		}

		public async Task ConfirmAssembled()
		{
			if (CurrentItem.Value == null || !CurrentItem.Value.CanAssemble)
				return;
			// Only an order that can be assembled is moved to PACKED.
			await Mutate(CurrentItem.Value.GuidId, "PACKED");
		}

		public async Task CancelOrder()
		{
			if (CurrentItem.Value == null || !CurrentItem.Value.CanCancel)
				return;
			//синхронизация перед снятием остатков
			await Sync();
			// Stock is released only after DISBANDED has gone through, because a failing Mutate
			// throws before this loop.
			var docId = CurrentItem.Value.GuidId;
			await Mutate(docId, "DISBANDED");
			await Session(db => {
				foreach (var l in CurrentItem.Value.Lines.Where(x => x.Hidden == 0)) {
					// For each visible line, its quantity goes back to its stock, and that stock's
					// reserve records for this order are deleted.
					var stock = db.Load<Stock>(l.Offer.StockGuidId);
					stock.Release(db, l.Quantity);
					StockReserve.DeleteAllForStockAndDoc(db, stock, docId);
				}
			});
		}

		public async Task Mutate(Guid id, string status)
		{
			// The request runs under a cancellable wait dialog whose token is passed to the
			// mutation.
			var cancel = new CancellableWaitViewModel();
			var task = RawMutate(id, status, cancel.Cancellation.Token);
			try {
				//не не нотифицируем потому что диалог будет закрыт слишком рано
				await ExecuteAsync(new TaskResult(task, cancel) {Notify = false});
			}
			catch (AggregateException e) {
				// From an HTTP error body, the first error whose extensions code is UserError
				// becomes an EndUserException with its message; every other failure is rethrown
				// unchanged.
				if (e.InnerException is GraphQLHttpRequestException gql && gql.Content != null) {
					//для ошибок пользователя возможны ошибки 
					var result = JsonConvert.DeserializeObject<ErrorsResponse>(gql.Content);
					//что бы не заморачиваться примем нужную нам ошибку просто потому что первая
					var error = result?.Errors?.FirstOrDefault(x => x.Extensions != null
						&& x.Extensions.TryGetValue("code", out var code)
						&& code != null
						&& code.ToString() == "UserError");
					if (error != null)
						throw new EndUserException(error.Message);
				}
				throw;
			}
			// The task has finished by this point, so Result does not block.
			var result2 = task.Result;
			// The server's updated order replaces the old one by GuidId in Items and in Orders; a
			// list without that order stays as it is.
			var updIdx = Items.Value.FindIndex(x => x.GuidId == id);
			if (updIdx >= 0)
				Items.Value[updIdx] = result2.UpdateOrder;
			var ordIdx = Orders?.FindIndex(x => x.GuidId == id) ?? -1;
			if (ordIdx >= 0)
				Orders[ordIdx] = result2.UpdateOrder;
			// The purchase check is rerun on the visible list, and the new-orders counter counts
			// only visible orders that need processing.
			var items = await PrepareOrders(Items.Value);
			Items.Value = items;
			Frontend.NewReservationDocsCount.Value = Items.Value.Count(x => x.IsProcessingRequired);
		}

		/// <summary>
		/// The status is sent as an OrderStatus value, and the answer uses the same field set as
		/// the lists; the returned task is not awaited here.
		/// </summary>
		private Task<UpdateResponse> RawMutate(Guid id, string status, CancellationToken cancelation)
		{
			return ReservationClient.GraphQLMutation<UpdateResponse>(new GraphQLRequest {
					Query = @"
mutation UpdateOrder($id: UUID!, $orderStatus: OrderStatus!){
    updateOrder(id: $id, orderStatus: $orderStatus){" + fields + @"}
}",
					Variables = new { id, orderStatus = status }
				},
				cancelation);
		}

		/// <summary>
		/// The action is chosen in this order: assemble after a yes/no question, then purchase if
		/// CanEnter, then a warning for purchased or cancelled orders; any other status does
		/// nothing.
		/// </summary>
		public async Task Enter()
		{
			if (CurrentItem.Value == null)
				return;
			if (CurrentItem.Value.CanAssemble) {
				if (Manager.Question(@"Вы хотите подтвердить комплектация?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
					await ConfirmAssembled();
			} else if (CurrentItem.Value.CanEnter) {
				await Purchase();
			} else if (CurrentItem.Value.Status == "PURCHASED") {
				Manager.Warning(@"Заказ выкуплен");
			} else if (CurrentItem.Value.Status == "DISBANDED" || CurrentItem.Value.Status == "CANCELLED_BY_USER" || CurrentItem.Value.Status == "CANCELLEDADMINISTRATIVELY") {
				Manager.Warning(@"Заказ отменен");
			}
		}

		public async Task Purchase()
		{
			if (CurrentItem.Value == null || !CurrentItem.Value.CanPurchase)
				return;
			//загружаем информацию по заказу из сервиса что бы иметь гарантию того что это данные актуальные
			var response = await ApiQuery<ReservationOrdersResponse>(@"
query Orders($orderId: UUID!) {
    orders(where: { guidId: { eq: $orderId } }) {
		" + fields + @"
	}
}", new { orderId = CurrentItem.Value.GuidId });
			CurrentItem.Value = response.Orders[0];
			if (CurrentItem.Value == null || !CurrentItem.Value.CanPurchase)
				throw new EndUserException("Для данного заказа не доступна операция выкупа");

			// Stock is loaded for the visible lines, so the order handed over after the close is
			// complete.
			await Query(db => {
				foreach (var l in CurrentItem.Value.Lines.Where(x => x.Hidden == 0))
					l.LoadStock(db);
			});
			EnterOrder = true;
			TryClose();
		}

		public async Task ConfirmDisassembled()
		{
			if (CurrentItem.Value == null  || !CurrentItem.Value.CanDisassemble)
				return;
			// An order that can be disassembled returns to ACCEPTED.
			await Mutate(CurrentItem.Value.GuidId, "ACCEPTED");
		}

		public async Task PrintOrder()
		{	
			if (CurrentItem.Value == null) 
				return;

			// The grid named Lines is printed with its current rows and columns; nothing happens
			// if the view has no such grid.
			var table = ((Window)GetView()).Descendants<DataGrid>()
				.FirstOrDefault(x => x.Name == "Lines");
			if (table == null)
				return;

			var doc = new TableDoc($"Заказ №{CurrentItem.Value.Number} от {CurrentItem.Value.Date}", table);
			await PreviewAsync(doc);
		}

		#region GraphQL

		private readonly StatusDocs[] _defaultFilter = {
			StatusDocs.SENTED_ACCEPTED,
			StatusDocs.PARTIALLYACCEPTED,
			StatusDocs.PACKED
		};

		/// <summary>
		/// One field set is shared by the list query, the single-order query and updateOrder, so
		/// every order has the same shape, including the stock guid that LoadStock needs.
		/// </summary>
		private string fields = @"
id
guidId
addressId
commitTime
status
statusDescription
amount
user {
	name
	phoneNumber
}
lines {
	id
	price
	quantity
	hidden
	offer {
		stockGuidId
	}
}
";

		/// <summary>
		/// Usable without showing the screen: if the client is missing, it is created from the
		/// given login and settings, with the remote configuration fetched on a thread-pool task.
		/// Returns the id, commit time and status of each order for the address.
		/// </summary>
		public async Task<ReservationOrdersStatictic> GetResrervationOrdersStatistics(Address address, CancellationToken token,
			Login login, Models.App app, Client.Models.Settings settings, Config.Config config, NotifyValue<LocalSettings> localSettings)
		{
			base.OnInitialize();

			if (ReservationClient == null) {
				ReservationClient = new GQLClient(
					GQLClientType.Reservation,
					login,
					app,
					settings,
					() => Task.Run(() => HttpHelper.GetRemoteConfig(settings, localSettings, config))) {
					ErrorMessage = "Операция над заказом завершилась ошибкой",
					EndUserError = true,
				};
			}

			var response = await ReservationClient.GraphQLQuery<ReservationOrdersStatictic>(new GraphQLRequest {
					Query = @"
query Orders_Statistics($addressId : Long!) {
  orders_Statistics(addressId: $addressId) {
    id
    commitTime
    status
  }
}",
					Variables = new {addressId = address.Id}
				},
				token);

			return response;
		}

		/// <summary>
		/// Sends setUnreservedQuantity for the given line ids and ignores the answer; a lazily
		/// created client uses its own error message.
		/// </summary>
		public async Task SetUnreservedQuantity(List<int> linesIds, CancellationToken token,
			Login login, Models.App app, Client.Models.Settings settings, Config.Config config, NotifyValue<LocalSettings> localSettings)
		{
			base.OnInitialize();

			if (ReservationClient == null) {
				ReservationClient = new GQLClient(
					GQLClientType.Reservation,
					login,
					app,
					settings,
					() => Task.Run(() => HttpHelper.GetRemoteConfig(settings, localSettings, config))) {
					ErrorMessage = "Операция удаление позиции из заказа завершилась ошибкой",
					EndUserError = true,
				};
			}

			await ReservationClient.GraphQLQuery<ReservationOrdersStatictic>(new GraphQLRequest {
					Query = @"
mutation SetUnreservedQuantity ($linesIds: [Int!]!)
{
  setUnreservedQuantity(linesIds: $linesIds)
}",
					Variables = new {linesIds = linesIds}
				},
				token);
		}

		#endregion
	}
}
