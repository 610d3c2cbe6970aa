using System;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// One row of the price tag / label lists: what a printed tag or barcode label shows, and
	/// whether the row is picked for printing.
	/// </summary>
	public class TagPrintable : BaseNotify
	{
		private bool selected;

		// Ticked for printing; grids tick every row at once, so the change is announced.
		public bool Selected
		{
			get => selected;
			set => OnPropertyChanged(ref selected, value);
		}

		public string Product { get; set; }
		public string ClientName { get; set; }
		public string AddressName { get; set; }
		public string Barcode { get; set; }
		// Number of labels to print for the row.
		public int BarcodeCopyCount { get; set; }
		public string ProviderDocumentId { get; set; }
		public DateTime DocumentDate { get; set; }
		public string SerialNumber { get; set; }
		public decimal? RetailCost { get; set; }
		public Guid? CatalogGuidId { get; set; }
	}
}
