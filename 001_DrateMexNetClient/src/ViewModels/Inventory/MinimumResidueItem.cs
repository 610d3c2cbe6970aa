/*
 * Holds one row of a minimum-residue setting: a product at an address, with the stock level that
 * sets off an order and the quantity to order. Only ThresholdQuantity and OrderQuantity raise
 * change notifications, so only edits to those two reach bound views. The explicit IHasPriority
 * members expose the non-nullable AddressId and ProductId as nullable values.
 */
using System;
using System.ComponentModel;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;
using Dapper;
using ReactiveUI;
using NHibernate.Linq;
using DrateMex.Net.Client.Config.NHibernate;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class MinimumResidueItem : BaseNotify, IHasPriority
	{
		private uint thresholdQuantity;
		private uint orderQuantity;

		public Guid Id { get; set; }

		/// <summary>
		/// The Style attribute ties rows flagged as marketing promotions to a named style with its
		/// description.
		/// </summary>
		[Style(Name = "MarketingPromotionCatalog",
			Description = "Маркетинговые товары")]
		public bool IsMarketingPromotion { get; set; }

		public string MarketingActionTypes { get; set; }

		public Guid ProductId { get; set; }

		/// <summary>
		/// Product and Address default to empty strings, not null.
		/// </summary>
		public string Product { get; set; } = "";

		public string Producer { get; set; }

		public uint? ProducerId { get; set; }

		public uint AddressId { get; set; }

		public string Address { get; set; } = "";

		public string ABCGroup { get; set; }

		public uint ThresholdQuantity
		{
			get => thresholdQuantity;
			set => OnPropertyChanged(ref thresholdQuantity, value);
		}

		public uint OrderQuantity
		{
			get => orderQuantity;
			set => OnPropertyChanged(ref orderQuantity, value);
		}

		public int? Priority { get; set; }

		uint? IHasPriority.AddressId => AddressId;
		Guid? IHasPriority.ProductId => ProductId;
		uint? IHasPriority.ProducerId => ProducerId;
	}
}
