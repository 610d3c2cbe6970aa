using System.ComponentModel;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// The editable parties of the invoice (InventoryInvoiceDocument): the same parties as the universal transfer
	/// document's, from the address's waybill settings and the company shipped to.
	/// </summary>
	[Description("Счет-фактура")]
	public class InventoryInvoiceSettings : UniversalTransferDocumentSettings
	{
		public InventoryInvoiceSettings(WaybillSettings waybillSettings, Company company) : base(waybillSettings, company)
		{
		}
	}
}
