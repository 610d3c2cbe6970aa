/*
 * Receives a scanned barcode together with its raw form.
 */
namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public interface IBarcodeRawAware {
		void BarcodeScanned(string barcode, string rawBarcode);
	}
}
