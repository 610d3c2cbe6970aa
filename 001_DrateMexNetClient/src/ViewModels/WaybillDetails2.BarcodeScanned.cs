using DrateMex.Net.Client.Config.Caliburn;

namespace DrateMex.Net.Client.ViewModels
{
	public partial class WaybillDetails2
	{
		// The scanner's entry point; HandleBarcode does the work and its errors are shown.
		public void BarcodeScanned(string barcode)
		{
			HandleBarcode(barcode).ProcessResult();
		}
	}
}
