/*
 * Loads the partner orders of the current address with one GraphQL query, gives each order line
 * its local stock, and gives each order the non-hidden local checks whose ReservationId equals its
 * Id. The orders that require processing come first, then the newest. Assemble and Disassemble
 * both go through Mutate, which sends the change and then runs Load again, so the list and its
 * checks are always re-read from the server. EnterItem does not change the order: it only clears
 * WasCancelled and closes, and the caller reads the order from CurrentItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using GraphQL;

namespace DrateMex.Net.Client.ViewModels.Inventory.Cashbox
{
	/// <summary>
	/// Partner (marketplace) orders of the address from the company server: the pharmacy assembles a created order,
	/// puts an assembled one into the check when the buyer comes, and takes a withdrawn one apart. An order with a
	/// check reads as Formalized.
	/// </summary>
	public class AsnaOrders : SlimScreenWithAddress, ICancelable
	{
		/// <summary>
		/// The query and every mutation share this selection set, so a mutation asks for the same
		/// fields as Load.
		/// </summary>
		private const string OrderFields = "id addressId number date status isDisassembledRequired reservedUntil lines { id quantity price stock { id } }";

		public AsnaOrders()
		{
			DisplayName = "Заказы партнеров";
			// Set to true so any close other than a successful EnterItem reports a cancel to the
			// caller.
			WasCancelled = true;
		}

		public NotifyValue<List<AsnaOrder>> Items { get; set; }
		public NotifyValue<AsnaOrder> CurrentItem { get; set; }
		public bool WasCancelled { get; private set; }

		public override async Task Load()
		{
			var response = await GQLClient.GraphQLQuery<AsnaResponse>(new GraphQLRequest {
				Query = $"query AsnaOrders($addressId: Long!) {{ asnaOrders(addressId: $addressId) {{ {OrderFields} }} }}",
				Variables = new { addressId = Address.Id }
			}, CloseCancellation.Token);
			// A null list from the server counts as no orders, and the later steps then run on an
			// empty array.
			var orders = response.asnaOrders ?? new AsnaOrder[0];
			// The cast to Guid? lets Contains compare against the nullable ReservationId of the
			// checks in the query below.
			var ids = orders.Select(x => (Guid?)x.Id).ToArray();
			var checks = await Query(s => {
				// Every line of every order loads its stock in the same session that queries the
				// checks.
				orders.SelectMany(x => x.Lines).Each(x => x.LoadStock(s));
				return Check.Query(s).Where(x => !x.Hidden && ids.Contains(x.ReservationId)).ToList();
			});
			// An order with no matching check gets an empty list, not null.
			orders.Each(x => x.Checks = checks.Where(c => c.ReservationId == x.Id).ToList());
			// A descending sort on a bool puts true first, so orders that need processing lead,
			// newest date first within each group.
			Items.Value = orders.OrderByDescending(x => x.IsProcessingRequired).ThenByDescending(x => x.Date).ToList();
		}

		public async Task Assemble()
		{
			var order = CurrentItem.Value;
			// The null-conditional also makes an empty selection unequal to Created, so both cases
			// return without a request.
			if (order?.Status != AsnaOrderStatus.Created)
				return;
			await Mutate("updateAsnaOrder", "$input: AsnaUpdateOrderRequest!", "input: $input",
				new { input = new AsnaUpdateOrderRequest { OrderId = order.Id, Status = AsnaOrderStatus.Assembled } });
		}

		public async Task Disassemble()
		{
			var order = CurrentItem.Value;
			// `!= true` covers both no selection (null) and an order that does not need
			// disassembly.
			if (order?.IsDisassembledRequired != true)
				return;
			await Mutate("disassembleAsnaOrder", "$orderId: UUID!", "orderId: $orderId", new { orderId = order.Id });
		}

		/// <summary>
		/// An assembled order goes to the check of the cash desk.
		/// </summary>
		public void EnterItem()
		{
			var order = CurrentItem.Value;
			if (order == null)
				return;
			// An order that also needs disassembly is refused even when its status is Assembled.
			if (order.Status != AsnaOrderStatus.Assembled || order.IsDisassembledRequired) {
				Manager.Warning("В чек можно передать только собранный заказ");
				return;
			}
			WasCancelled = false;
			TryClose();
		}

		private async Task Mutate(string name, string parameters, string arguments, object variables)
		{
			await GQLClient.GraphQLMutation<AsnaResponse>(new GraphQLRequest {
				Query = $"mutation {name}({parameters}) {{ {name}({arguments}) {{ {OrderFields} }} }}",
				Variables = variables
			}, CloseCancellation.Token);
			// The mutation's own response is ignored, and the reload replaces Items as a whole.
			await Load();
		}
	}
}
