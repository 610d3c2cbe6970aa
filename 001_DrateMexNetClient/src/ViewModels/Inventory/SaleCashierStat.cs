/*
 * Holds sales totals for a cashier report. SaleCashierStat exposes each total as a bindable
 * NotifyValue. SaleCashierLine is one product row whose discount and bonus totals are computed
 * from its stored sums.
 */
using System;
using System.Windows;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using Caliburn.Micro;
using Common.Tools;
using Dapper;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class SaleCashierStat : BaseNotify
	{
		/// <summary>
		/// Each value is created inline, so the object can be bound right after construction.
		/// </summary>
		public NotifyValue<int> Quantity { get; set; } = new NotifyValue<int>();
		public NotifyValue<decimal> SupplySum { get; set; } = new NotifyValue<decimal>();
		public NotifyValue<decimal> RetailSum { get; set; } = new NotifyValue<decimal>();
		public NotifyValue<decimal> StockSum { get; set; } = new NotifyValue<decimal>();
		public NotifyValue<decimal> FreeSaleSum { get; set; } = new NotifyValue<decimal>();
		public NotifyValue<decimal> DiscountSum { get; set; } = new NotifyValue<decimal>();
		public NotifyValue<decimal> Sum { get; set; } = new NotifyValue<decimal>();
		public NotifyValue<decimal> MarkupBonusSum { get; set; } = new NotifyValue<decimal>();
		public NotifyValue<decimal> JunkBonusSum { get; set; } = new NotifyValue<decimal>();
		public NotifyValue<decimal> EmployeeBonusSum { get; set; } = new NotifyValue<decimal>();
		public NotifyValue<decimal> BonusesSum { get; set; } = new NotifyValue<decimal>();
		public NotifyValue<decimal> RevenueShareSum { get; set; } = new NotifyValue<decimal>();
	}

	public class SaleCashierLine
	{
		public virtual string Barcode { get; set; }
		public virtual string Product { get; set; }
		public virtual Guid? ProductGuidId { get; set; }
		public virtual Guid? CatalogGuidId { get; set; }
		public virtual string Producer { get; set; }
		public virtual uint? ProducerId { get; set; }
		public virtual int Quantity { get; set; }
		public virtual decimal SupplySum { get; set; }
		public virtual decimal RetailSum { get; set; }
		public virtual decimal FreeSaleSum { get; set; }
		public virtual decimal StockSum { get; set; }
		/// <summary>
		/// Recomputed on every read: RetailSum 120 and Sum 100 give 20, and a Sum above RetailSum
		/// gives a negative discount.
		/// </summary>
		public virtual decimal DiscountSum => RetailSum - Sum;
		public virtual decimal Sum { get; set; }
		public virtual decimal MarkupBonusSum { get; set; }
		public virtual decimal JunkBonusSum { get; set; }
		public virtual decimal EmployeeBonusSum { get; set; }
		/// <summary>
		/// Adds the three bonus kinds, e.g. 5 + 3 + 2 gives 10.
		/// </summary>
		public virtual decimal BonusesSum => EmployeeBonusSum + MarkupBonusSum + JunkBonusSum;
		/// <summary>
		/// A whole number stored apart from RevenueShareSum; nothing here derives one from the
		/// other.
		/// </summary>
		public virtual int RevenueShare { get; set; }
		public virtual decimal RevenueShareSum { get; set; }
	}
}
