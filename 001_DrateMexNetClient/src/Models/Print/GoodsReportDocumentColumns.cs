/*
 * Goods report columns with explicit sequential values 0 to 8, Description first.
 */
namespace DrateMex.Net.Client.Models.Print {
	public enum GoodsReportDocumentColumns {
		Description = 0,
		SupplierSum = 1,
		StockSum = 2,
		RetailMarkupPercent = 3,
		RetailMarkup = 4,
		FactSum = 5,
		FreeSaleSum = 6,
		DiscontPercent = 7,
		Discont = 8
	}
}
