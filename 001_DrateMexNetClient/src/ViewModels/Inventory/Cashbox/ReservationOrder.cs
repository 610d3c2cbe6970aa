using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using GraphQL;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory.Cashbox
{
	/// <summary>
	/// A reservation order of the reservation service, in the shape of the "fields" of ReservationOrders.
	/// Status lifecycle: SENTED → ACCEPTED (opened) → PACKED (assembled) → PURCHASED (sold at the desk);
	/// PARTIALLYACCEPTED/PACKING are in-between; DISBANDED, CANCELLED_BY_USER, CANCELLEDADMINISTRATIVELY end it.
	/// </summary>
	public class ReservationOrder
	{
		public int Id { get; set; }
		public Guid GuidId { get; set; }
		public uint AddressId { get; set; }
		public DateTime CommitTime { get; set; }
		public string Status { get; set; }
		public string StatusDescription { get; set; }
		public decimal Amount { get; set; }
		public ReservationUser User { get; set; }
		public List<ReservationLine> Lines { get; set; } = new List<ReservationLine>();

		public int Number => Id;
		public DateTime Date => CommitTime;
		public string CustomerName => User?.Name;
		public string CustomerPhone => User?.PhoneNumber;

		/// <summary>
		/// The pharmacy still has to act: accept or assemble it.
		/// </summary>
		[Style(Description = "Требует обработки")]
		public bool IsProcessingRequired => Status == "SENTED" || Status == "ACCEPTED"
			|| Status == "PARTIALLYACCEPTED" || Status == "PACKING";

		public bool CanAccept => Status == "SENTED";
		public bool CanAssemble => Status == "ACCEPTED" || Status == "PARTIALLYACCEPTED" || Status == "PACKING";
		public bool CanDisassemble => Status == "PACKED";
		public bool CanPurchase => Status == "PACKED";
		public bool CanEnter => CanAssemble || CanPurchase;
		public bool CanCancel => IsProcessingRequired || Status == "PACKED";
	}

	public class ReservationUser
	{
		public string Name { get; set; }
		public string PhoneNumber { get; set; }
	}

	public class ReservationOffer
	{
		public Guid StockGuidId { get; set; }
	}

	public class ReservationLine
	{
		public int Id { get; set; }
		public decimal Price { get; set; }
		public uint Quantity { get; set; }
		/// <summary>
		/// Not 0: the line was removed from the order.
		/// </summary>
		public int Hidden { get; set; }
		public ReservationOffer Offer { get; set; }

		public Stock Stock { get; set; }
		public string Product => Stock?.Product;
		public string Producer => Stock?.Producer;
		public decimal Sum => Price * Quantity;

		/// <summary>
		/// The local stock of the offer; stays null when this pharmacy has no such stock.
		/// </summary>
		public void LoadStock(IStatelessSession session)
		{
			if (Offer == null || Stock != null)
				return;
			Stock = session.Query<Stock>().FirstOrDefault(x => x.Id == Offer.StockGuidId);
		}
	}

	public class ReservationOrdersResponse
	{
		public List<ReservationOrder> Orders { get; set; }
	}

	public class UpdateResponse
	{
		public ReservationOrder UpdateOrder { get; set; }
	}

	/// <summary>
	/// Answer of orders_Statistics: the orders of an address with their status only.
	/// </summary>
	public class ReservationOrdersStatictic
	{
		public List<ReservationOrder> Orders_Statistics { get; set; } = new List<ReservationOrder>();

	}

	public class ErrorsResponse
	{
		public List<GraphQLError> Errors { get; set; }
	}
}
