/*
 * Plain data holders with no behaviour: a response whose order arrays, single order, config and
 * statistics are separate properties that stay null until assigned, a request for updating one
 * order, and two integer counters.
 */
using System;
using DrateMex.Contract;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Offers;

namespace DrateMex.Net.Client.ViewModels.Inventory.Cashbox
{
	public class AsnaResponse
	{
		public AsnaOrder[] asnaOrders { get; set; }

		public AsnaOrder asnaOrder { get; set; }

		public AsnaOrder[] updateAsnaOrder { get; set; }

		public AsnaOrder[] downloadAsnaOrders { get; set; }

		public AsnaOrder[] disassembleAsnaOrder { get; set; }

		public AsnaApiConfig asnaConfig { get; set; }

		public AsnaOrderStatistics asnaOrderStatistics { get; set; }
	}

	public class AsnaUpdateOrderRequest
	{
		public Guid OrderId { get; set; }

		/// <summary>
		/// Status and ReservedUntil are nullable, so a request can carry either, both or neither.
		/// </summary>
		public AsnaOrderStatus? Status { get; set; }

		public DateTime? ReservedUntil { get; set; }
	}

	public class AsnaOrderStatistics
	{
		public int AssembledRequired { get; set; }

		public int DisassembledRequired { get; set; }
	}
}
