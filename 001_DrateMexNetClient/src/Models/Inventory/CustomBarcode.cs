/*
 * Barcode record for an address and a product or catalog entry, either generated from a running
 * number or stored as given; Selected starts true and notifies only on change.
 */
namespace DrateMex.Net.Client.Models.Inventory
{
	using System;
	using Common.NHibernate;
	using Helpers;
	using NHibernate;
	using NHibernate.Linq;
	using log4net;
	using log4net.Core;

	public class CustomBarcode : BaseSync
	{
		bool _selected;

		public CustomBarcode()
		{
			this.Selected = true;
		}

		public CustomBarcode(Address address,
			ulong barcodeValue,
			Guid? catalogGuidId,
			Guid? productGuidId,
			string name) : this()
		{
			this.Address = address;
			this.BarcodeValue = barcodeValue;
			this.CatalogGuidId = catalogGuidId;
            this.ProductGuidId = productGuidId;
			this.Name = name;
			// Builds the code from BarcodeValue, so that must be assigned first.
			this.GenerateBarcode();
			this.IsNew = true;
		}

		public CustomBarcode(
			Address address,
			Guid? catalogGuidId,
			Guid? productGuidId,
			string name,
			string barcode) : this()
		{
			this.Address = address;
			// Here the given barcode is kept unchanged and BarcodeValue stays 0.
			this.BarcodeValue = 0;
			this.CatalogGuidId = catalogGuidId;
			this.ProductGuidId = productGuidId;
			this.Name = name;
			this.Barcode = barcode;
			this.IsNew = true;
		}

		public virtual Guid Id { get; set; }
		public virtual Address Address { get; set; }
		public virtual string Name { get; set; }
		public virtual string Barcode { get; set; }
		public virtual ulong BarcodeValue { get; set; }
		public virtual Guid? ProductGuidId { get; set; }
		public virtual Guid? CatalogGuidId { get; set; }

		[Ignore]
		public virtual bool Selected
		{
			get => _selected;
			set {
				if (Selected != value) {
					_selected = value;
					OnPropertyChanged("Selected");
				}
			}
		}

		private void GenerateBarcode()
		{
			// Prefix 200 plus the value padded to nine digits gives twelve digits. The loop
			// weights odd positions by 3 and even ones by 1, and the EAN-13 check digit is
			// appended. Example: value 1 gives 200000000001, sum 2 + 1·3 = 5, check digit 5,
			// barcode 2000000000015.
			var valueForGenerate = 200 + String.Format("{0:D9}", this.BarcodeValue);
			var sum = 0;

			for (var i = 11; i >= 0; i--) {
				if (i % 2 == 1) {
					sum += Int32.Parse(valueForGenerate[i].ToString()) * 3;
				}
				else {
					sum += Int32.Parse(valueForGenerate[i].ToString());
				}
			}

			valueForGenerate += (sum % 10 == 0 ? 0 : 10 - (sum % 10)).ToString();
			this.Barcode = valueForGenerate;
		}
	}
}
