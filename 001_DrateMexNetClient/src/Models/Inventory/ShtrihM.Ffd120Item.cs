/*
 * Writes check line attributes to a dynamically typed fiscal device driver. It sets fixed payment
 * signs and, when multiplicity is not 1, sends the line as one unit carrying a fractional
 * quantity. It sends a marking code with fixed tag parameters, reconnecting when the driver
 * reports -1.
 */
namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		private void AddFFD1_20(dynamic dev, CheckLine line)
		{
			dev.PaymentTypeSign = 4;
			dev.PaymentItemSign = 1;

			// Example: quantity 3, multiplicity 10 and price 5 give Price 15, Numerator "3" and
			// Denominator "10".
			if (line.Multiplicity != 1) {
				dev.Price = line.Price * line.Quantity;
				dev.Numerator = $"{line.Quantity:0}";
				dev.Denominator = $"{line.Multiplicity}";
				dev.Quantity = 1;
				dev.DivisionalQuantity = true;
			}
			else {
				dev.DivisionalQuantity = false;
			}

			dev.MeasureUnit = 0;
		}

		private void AddSgtinFFD1_20(dynamic dev, CheckLine line, CheckLineSgtin sgtin, string stringTag)
		{
			var honestSignId = line.Doc.Address.HonestSignId;

			SetParam(dev, 1262, "020");
			SetParam(dev, 1263, "14.12.2018");
			SetParam(dev, 1264, "1556");
			SetParam(dev, 1265, $"tm=mdlp&{stringTag}sid={honestSignId}&");
			// The raw code, when present, is normalized first; otherwise the stored Sgtin is sent.
			dev.BarCode = !string.IsNullOrEmpty(sgtin.RawSgtin) ? NormalizeSgtin(sgtin.RawSgtin) : sgtin.Sgtin;
			dev.FNSendItemBarcode();
			// On -1 the driver is cleared and reconnected, and no error is raised.
			if (dev.ResultCode == -1) {
				dev.ClearResult();
				dev.Connect();
			}
		}

		private string NormalizeSgtin(string barcode)
		{
			string result = string.Empty;
			char prefix = (char)29;

			// Codes shorter than 31 characters or not starting with "01" are returned unchanged.
			if (barcode.Length >= 31 && barcode.Substring(0, 2) == "01") {
				result = barcode.Substring(0, 31);
				if (barcode.Length >= 37) {
					if (barcode.Substring(31, 2) == "91" || barcode.Substring(31, 2) == "93") {
						result += prefix + barcode.Substring(31, 6);
					}
				}
				// The segment starting at 37 is appended only if the code has at least 83
				// characters.
				if (barcode.Length >= 83 && barcode.Substring(37, 2) == "92") {
					result += prefix + barcode.Substring(37, 46);
				}
			}
			else {
				result = barcode;
			}

			return result;
		}
	}
}
