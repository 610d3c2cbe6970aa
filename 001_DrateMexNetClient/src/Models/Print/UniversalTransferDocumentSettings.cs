/*
 * Builds the header fields of a universal transfer document printout. Seller and shipper details
 * come from the waybill settings, and buyer and consignee details come from the company when one
 * is given.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Windows;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using Humanizer;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models.Print
{
	[Description("Расходная накладная. Универсальный передаточный документ.")]

	public class UniversalTransferDocumentSettings
	{
		/// <summary>
		/// waybillSettings is used without a null check, so it must not be null. company may be
		/// null, which leaves To, Buyer, BuyerAddress, BuyerInn and BuyerKpp null.
		/// </summary>
		public UniversalTransferDocumentSettings(WaybillSettings waybillSettings, Company company)
		{
			Seller = waybillSettings.FullName;
			SellerAddress = waybillSettings.Address;
			SellerInn = waybillSettings.Inn;
			SellerKpp = waybillSettings.Kpp;

			// The shipper line joins name and address with ", ", so name "A" and address "B" give
			// "A, B". A null address gives "A, ".
			From = waybillSettings.FullName + ", " + waybillSettings.Address;
			if (company != null)
			{
				// The consignee is the buyer company itself, formatted the same way as From.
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
		/// <summary>
		/// The constructor never sets Reason, so it stays null until the caller fills it.
		/// </summary>
		[Display(Name = "Основание")]
		public string Reason { get; set; }
	}
}
