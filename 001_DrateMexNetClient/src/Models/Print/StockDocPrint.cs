using System.Linq;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Models.Print
{
	// Pieces shared by the printed stock documents (returns, shipping, stocktaking acts).
	public static class StockDocPrint
	{
		// The requisites of the organisation that the address belongs to; null when none are set up.
		public static WaybillSettings GetWaybillSettings(Settings settings, Address address)
		{
			return settings?.Waybills.FirstOrDefault(x => x.BelongsToAddress?.Id == address?.Id);
		}

		// "Name, address" of the organisation, or the address name when its requisites are not set up.
		public static string Organization(WaybillSettings waybillSettings, Address address)
		{
			return waybillSettings != null ? waybillSettings.FullName + ", " + waybillSettings.Address : address?.NameExt;
		}

		// The counterparty of a return: the supplier, else the own company it goes to, else the typed name.
		public static string Receiver(ReturnDoc doc)
		{
			if (doc.Supplier != null)
				return doc.Supplier.FullName + ", " + doc.Supplier.Address;
			if (doc.Company != null)
				return doc.Company.OrgFullName + ", " + doc.Company.Address;
			return doc.SupplierName;
		}

		// A signature line: the role, then blanks for the signature and the name (printed when known).
		public static string Signature(string role, string name = null)
		{
			return $"{role}  ______________  / {(string.IsNullOrEmpty(name) ? "______________________" : name)} /";
		}
	}
}
