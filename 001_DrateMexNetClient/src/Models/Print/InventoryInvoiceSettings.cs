using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// The editable parties of the invoice (InventoryInvoiceDocument): the seller from the address's
	/// waybill settings, the buyer and consignee from the company shipped to, when there is one.
	/// </summary>
	[Description("Счет-фактура")]
	public class InventoryInvoiceSettings
	{
		public InventoryInvoiceSettings(WaybillSettings waybillSettings, Company company)
		{
			Seller = waybillSettings.FullName;
			SellerAddress = waybillSettings.Address;
			SellerInn = waybillSettings.Inn;
			SellerKpp = waybillSettings.Kpp;
			From = waybillSettings.FullName + ", " + waybillSettings.Address;
			if (company != null) {
				To = company.OrgFullName + ", " + company.Address;
				Buyer = company.OrgFullName;
				BuyerAddress = company.Address;
				BuyerInn = company.Inn;
				BuyerKpp = company.Kpp;
			}
		}

		[Display(Name = "Продавец")]
		public string Seller { get; set; }
		[Display(Name = "Адрес продавца")]
		public string SellerAddress { get; set; }
		[Display(Name = "ИНН продавца")]
		public string SellerInn { get; set; }
		[Display(Name = "КПП продавца")]
		public string SellerKpp { get; set; }
		[Display(Name = "Грузоотправитель и его адрес")]
		public string From { get; set; }
		[Display(Name = "Грузополучатель и его адрес")]
		public string To { get; set; }
		[Display(Name = "Покупатель")]
		public string Buyer { get; set; }
		[Display(Name = "Адрес покупателя")]
		public string BuyerAddress { get; set; }
		[Display(Name = "ИНН покупателя")]
		public string BuyerInn { get; set; }
		[Display(Name = "КПП покупателя")]
		public string BuyerKpp { get; set; }
	}
}
