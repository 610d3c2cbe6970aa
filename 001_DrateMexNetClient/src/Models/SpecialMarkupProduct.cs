/*
 * A plain data record that ties a product, given by numeric id and by Guid, to an address and a
 * markup group, with an optional producer id and markup assortment id. It holds no logic.
 */
using System;
using System.ComponentModel.DataAnnotations;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Orders;
using Common.NHibernate;
using Caliburn.Micro;
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.Models
{
	public class SpecialMarkupProduct
	{
		public uint ProductId { get; set; }
		public Guid ProductGuidId { get; set; }
		public uint AddressId { get; set; }
		public Guid MarkupGroupId { get; set; }
		public uint? ProducerId { get; set; }
		public Guid? MarkupAssortmentId { get; set; }
	}
}
