/*
 * Row types for the defectus report. DefectusReportLine carries per-product costs and stock
 * quantities, and only OfferOrdersQuantity raises change notifications. DefectusReportDetailLine
 * describes a single waybill line with its supplier, serial number, dates, price and an optional
 * priority, and exposes its product id to IHasPriority.
 */
using System;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Helpers;
using Common.NHibernate;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class DefectusReportLine : BaseNotify
	{
		private decimal? _offerOrdersQuantity;

		public Guid ProductId { get; set; }
		public Guid CatalogId { get; set; }
		public int IndexNum { get; set; }
		public string Product { get; set; }
		public string Properties { get; set; }
		public string Producer { get; set; }
		public int ProducerId { get; set; }
		public decimal SupplierCost { get; set; }
		public decimal MinSupplierCost { get; set; }
		public decimal LastSupplierCost { get; set; }
		public decimal Quantity { get; set; }
		public decimal HoldQuantity { get; set; }
		public decimal InternetOrderQuantity { get; set; }
		public decimal InternetOrderStockQuantity { get; set; }
		public bool IsInternetOrder { get; set; }
		[Style(Name = nameof(IsInternetOrder), Description = "Продажа только по интернет-заказам")]
		[Ignore]
		public bool OnlyInternetOrderQuantity => IsInternetOrder && Quantity == 0 && InternetOrderQuantity > 0;
		public decimal StockQuantity { get; set; }
		[Ignore]
		public decimal? OfferOrdersQuantity
		{
			get { return _offerOrdersQuantity; }
			set {
				// Assigning the same value, including null over null, raises no notification.
				if (_offerOrdersQuantity != value) {
					_offerOrdersQuantity = value;
					OnPropertyChanged(nameof(OfferOrdersQuantity));
				}
			}
		}
	}

	public class DefectusReportDetailLine : BaseStatelessObject2, IHasPriority
	{
		public override Guid Id { get; set; }
		public uint? AddressId { get; set; }
		public Guid ProductId { get; set; }
		public string Product { get; set; }
		public uint? ProducerId { get; set; }
		public string WaybillNumber { get; set; }
		public string SupplierFullName { get; set; }
		public string SerialNumber { get; set; }
		public DateTime DocumentDate { get; set; }
		public DateTime Date { get; set; }
		public decimal Price { get; set; }
		public int? Priority { get; set; }
		/// <summary>
		/// The non-nullable ProductId is offered to IHasPriority as a nullable value.
		/// </summary>
		Guid? IHasPriority.ProductId => ProductId;
		public string GroupName { get; set; }
	}
}
