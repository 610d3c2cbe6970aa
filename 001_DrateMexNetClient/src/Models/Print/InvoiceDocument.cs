using System.Windows.Controls;

namespace DrateMex.Net.Client.Models.Print
{
	// The signature block shared by the invoice forms; its layout lives in InventoryInvoiceDocument.
	public static class InvoiceDocument
	{
		public static Grid SingBlock(string name, string fio = null) => InventoryInvoiceDocument.SingBlock(name, fio);
	}
}
