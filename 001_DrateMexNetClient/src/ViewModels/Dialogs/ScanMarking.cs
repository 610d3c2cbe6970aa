using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Asks for one marking code to be scanned: the text says what it is for ("Для удаления КИЗ," ...).
	/// Barcode stays null unless a code was scanned or entered; NoScaning closes without one.
	/// </summary>
	public class ScanMarking : SlimScreen, ICancelable, IBarcodeAware
	{
		private bool canScanSscc;
		private bool isWater;

		public ScanMarking(string text, bool canEnterManually = true, bool canNoScaning = false,
			bool canScanSscc = false, bool isWater = false)
		{
			WasCancelled = true;
			DisplayName = "Сканирование маркировки";
			this.canScanSscc = canScanSscc;
			this.isWater = isWater;
			CanEnterManually = canEnterManually;
			CanNoScaning = canNoScaning;
			Text.Value = $"{text} отсканируйте код маркировки{(canScanSscc ? " или SSCC" : "")}";
		}

		public NotifyValue<string> Text { get; set; }
		public bool CanEnterManually { get; private set; }
		public bool CanNoScaning { get; private set; }
		public string Barcode { get; private set; }
		public bool WasCancelled { get; private set; }

		void IBarcodeAware.BarcodeScanned(string barcode)
		{
			BarcodeScanned(barcode);
		}

		public void BarcodeScanned(string barcode)
		{
			var isCode = canScanSscc && SgtinAction.IsMatchSscc(barcode)
				|| (isWater ? SgtinAction.IsMatchSgtinWater(barcode) : SgtinAction.IsMatchSgtin(barcode));
			if (!isCode) {
				Manager.Warning($"Код \"{barcode}\" не является КИЗ (кодом маркировки). Если Вы уверены, что сканируете КИЗ проверьте настройки Вашего сканера");
				return;
			}
			Accept(barcode);
		}

		// Typing by hand accepts the full code or its 13-character individual part.
		public async Task EnterManually()
		{
			var input = new EnterBarcodeManually(null, true);
			await Dialog(input);
			if (!input.WasCancelled)
				Accept(input.Barcode);
		}

		public void NoScaning()
		{
			Accept(null);
		}

		private void Accept(string barcode)
		{
			Barcode = barcode;
			WasCancelled = false;
			TryClose();
		}
	}
}
