using System;
using DrateMex.Contract;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// A row of ShowSgtinDoc: one document line that touched the marking code.
	/// </summary>
	public class ShowSgtinBaseDocItem
	{
		public string AddressName { get; set; }
		public DateTime Date { get; set; }
		public string DisplayName { get; set; }
		public string NumberDoc { get; set; }
		public string Barcode { get; set; }
		public string CatalogName { get; set; }
		public Guid BaseDocId { get; set; }
		public string Producer { get; set; }
		public string SerialNumber { get; set; }
		public InventoryDocType DocType { get; set; }

		// The names the dialog's columns bind.
		public DateTime DocumentDate => Date;
		public string Number => NumberDoc;
	}
}
