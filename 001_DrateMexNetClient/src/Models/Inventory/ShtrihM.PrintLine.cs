/*
 * Registers one receipt line on a fiscal device reached through a dynamic object. It sets the
 * check type, product text, quantity, price and tax index, then runs the item operation. After
 * that it sends marking data built from an SGTIN, or a 13-digit nomenclature code if there is no
 * SGTIN. The settings and _ffd fields choose the branches.
 */
using System;
using DrateMex.Net.Client.Config;
using log4net;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		private void PrintLine(dynamic dev, CheckLine line, decimal quantity, string stringTag, CheckLineSgtin sgtin = null)
		{
			dev.TaxValueEnabled = false;
			dev.Summ1Enabled = false;
			if (line.Doc.CheckType == CheckType.SaleBuyer) {
				dev.CheckType = 1;
			}
			else {
				dev.CheckType = 2;
			}
			dev.Summ1 = 0;
			dev.StringForPrinting = line.Product;

			// An SGTIN line always counts as one unit. The price on the next line is computed from
			// this adjusted quantity, so this step must come first.
			quantity = sgtin != null ? 1 : line.GetCheckQuntity(quantity);
			dev.Quantity = (double) quantity;

			dev.Price = line.GetPriceForCheck(quantity);
			//for ms мы не знаем точную ставку налога это по сути способ не указывать ставку нам важно что бы она была 0
			if (settings.KKMTaxation == KKMTaxation.OPS
				&& line.Stock?.Nds == 0) {
				// Tax1 is set only under OPS: Nds 0 gives 3, Nds 10 gives 2, and any other value
				// gives 1, including a null Stock. Other taxation modes send 0.
				dev.Tax1 = 3;
			}
			else if (settings.KKMTaxation == KKMTaxation.OPS
				&& line.Stock?.Nds == 10) {
				dev.Tax1 = 2;
			}
			else if (settings.KKMTaxation == KKMTaxation.OPS) {
				dev.Tax1 = 1;
			}
			else {
				dev.Tax1 = 0;
			}

			// FFD 1.2 item fields are added only when an SGTIN is present. All other lines get
			// fixed payment signs instead.
			if (_ffd == FFD.V1_2 && sgtin != null) {
				AddFFD1_20(dev, line);
				CheckErrorCode(dev, dev.FNOperation());
			}
			else {
				dev.PaymentTypeSign = 4;
				dev.PaymentItemSign = 1;
				CheckErrorCode(dev, dev.FNOperation());
			}

			if (sgtin != null) {
				if (_ffd == FFD.V1_2) {
					AddSgtinFFD1_20(dev, line, sgtin, stringTag);
				}
				else {
					// 3 -> Товар без подакцизов
					dev.MarkingType = 3;
					// Серия/дата
					dev.SerialNumber = sgtin.Sgtin.Substring(14, 13);
					// Товар
					dev.GTIN = sgtin.Sgtin.Substring(0, 14);
					// The SGTIN is split into a 14-character GTIN and the next 13 characters as
					// the serial, so it needs at least 27 characters.
					CheckErrorCode(dev, dev.FNSendItemCodeData());
					var data = "mdlp";
					if (line.Multiplicity > 1) {
						// For example, Quantity 2 and Multiplicity 10 give "mdlp2/10&".
						data = String.Format("mdlp{0:0}/{1}&", line.Quantity, line.Multiplicity);
					}
					dev.TagNumber = 1191;
					dev.TagType = 7;
					dev.TagValueStr = data;
					dev.FNSendTagOperation();
				}
			}
			else if (!String.IsNullOrEmpty(line.NomenclatureCode) && line.NomenclatureCode.Trim().Length == 13
				&& UInt64.TryParse(line.NomenclatureCode.Trim(), out var code)) {
				// An old driver only triggers a warning and the code is still sent. Any failure is
				// logged rather than rethrown, so the line stays printed.
				string currentDriver = dev.DriverVersion.ToString();
				if (Version.TryParse(currentDriver, out var version)
					&& version < new Version(4, 14, 0, 800))
					log.Warn($"Устаревшая версия драйвера {currentDriver}, код товара не будет передан");
				try {
					dev.MarkingType = 17677;
					dev.BarCode = code.ToString();
					CheckErrorCode(dev, dev.FNSendItemCodeData());
				}
				catch(Exception e) {
					log.Error($"Не удалось записать код товара {code}", e);
				}
			}
		}
	}
}
