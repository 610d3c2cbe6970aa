/*
 * Receives a scanned barcode as a string.
 */
namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public interface IBarcodeAware
	{
		void BarcodeScanned(string barcode);
	}
}
