/*
 * Registers a sale or return check on a ShtrihM register through its driver object and writes the
 * register's results back onto the check. It opens a shift if none is open. It reprints an earlier
 * document instead of registering again when the check already holds that document's number.
 * Otherwise it reads the fiscal data format, validates marking codes under format 1.2, adds the
 * lines, and closes the check with payments and the tax system. The device is disconnected in
 * finally, and lastError holds the failure or null.
 */
using System;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using ProgressInfo = DrateMex.Net.Client.ViewModels.Inventory.Cashbox.ProgressInfo;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		public void Check(App app, Login login, Check check, Action<ProgressInfo> infoStep)
		{
			var dev = Create();
			try {
				CheckResetStatus(dev);
				// Mode 3 stops the sale before anything is opened; the message asks the operator
				// to take a clearing report.
				if (dev.ECRMode == 3) {
					throw new KKMException("Закончилась смена. Для продолжения снимите отчет с гашением");
				}
				CheckErrorCode(dev, dev.FNGetStatus());
				//проверить что смена закрыта
				if (dev.FNSessionState == 0) {
					infoStep(new ProgressInfo("Открываем смену в ККМ"));
					CheckErrorCode(dev, dev.FNBeginOpenSession());
					SetLoginAttributes(login, dev);
					CheckErrorCode(dev, dev.FNOpenSession());
					CheckErrorCode(dev, dev.WaitForPrinting());
					//после открытия смены статус ошибки снова устанавливается в 0
					CheckErrorCode(dev, dev.FNGetStatus());
				}

				var doc = dev.DocumentNumber;
				var repeatNum = 0;
				// A stored number no higher than the device's current one is looked up for a
				// reprint; for example, stored "57" with the device at 60 repeats document 57. If
				// the lookup returns nonzero, a new check is registered instead.
				if (!String.IsNullOrEmpty(check.KKMFdNumber)
				    && Int32.TryParse(check.KKMFdNumber, out repeatNum)
				    && repeatNum <= doc) {
					dev.DocumentNumber = repeatNum;
					if (dev.FNFindDocument() == 0) {
						CheckErrorCode(dev, dev.RepeatDocument());
						CheckErrorCode(dev, dev.WaitForPrinting());
						check.KKMStatus = KKMStatus.Printed;
						check.IsDeferred = true;
						return;
					}
				}
				// The expected number (current 60 gives "61") is stored before closing, so a later
				// failure leaves a number the reprint path can retry with.
				check.KKMFdNumber = check.KKMDocNumber = (doc + 1).ToString();
				dev.TableNumber = 17;
				CheckErrorCode(dev, dev.GetFieldStruct());
				dev.FieldNumber = 17;
				CheckErrorCode(dev, dev.ReadTable());
				// Field 17 of table 17 gives the format; values above 4 are treated as 1.2.
				_ffd = dev.ValueOfFieldInteger switch {
					0 => FFD.Unknown,
					1 => FFD.V1,
					2 => FFD.V1_05,
					3 => FFD.V1_1,
					4 => FFD.V1_2,
					_ => FFD.V1_2
				};
				dev.TableNumber = 17;
				CheckErrorCode(dev, dev.GetFieldStruct());
				dev.FieldNumber = 7;
				// Field 7 of table 17 is set to 1 when no paper check is wanted.
				dev.ValueOfFieldInteger = check.NotPrintPaperCheck ? 1 : 0;
				CheckErrorCode(dev, dev.WriteTable());

				check.KKMSerialNumber = GetSerialNumber(dev);
				CheckErrorCode(dev, dev.FNGetSerial());
				check.KKMFnNumber = dev.SerialNumber;

				// Sale to buyer uses type 0; every other check type uses 2.
				dev.CheckType = check.CheckType == CheckType.SaleBuyer ? 0 : 2;
				dev.OpenCheck();
				if (_ffd == FFD.V1_2) {
					foreach (var line in check.Lines.Where(x => x.IsMarking && !x.NoSgtinKatMark2)) {
						// Lines whose multiplicity is not 1 check only their first code, matching
						// the single print below.
						var sgtins = line.Multiplicity != 1 ? line.Sgtins.Take(1) : line.Sgtins;
						foreach (var sgtin in sgtins) {
							infoStep(new ProgressInfo($"ФФД1.2: Проверка КИЗ '{sgtin.Sgtin}' в ОФД для\n'{line.Product}'\n\n" +
								"  Отмена данной операции невозможна!"));
							CheckSgtinFFD1_20(dev, line, sgtin);
						}
					}
				}
				// Bit value for the tax system; taxation types not listed keep 8.
				var group = 8;
				switch (check.Taxation) {
					case KKMTaxation.OPS:
						group = 1;
						break;
					case KKMTaxation.USNIncome:
						group = 2;
						break;
					case KKMTaxation.USNIncomeOutgo:
						group = 4;
						break;
					case KKMTaxation.PSN:
						group = 32;
						break;
				}

				// Ordering by this flag puts lines without checked codes first, because false
				// sorts before true.
				foreach (var line in check.Lines.OrderBy(x => x.IsMarking && !x.NoSgtinKatMark2)) {
					var exceededNomenclature = "";
					if (line.CheckRecipe != null && line.CheckRecipe.IsSawed) {
						var date = line.CheckRecipe.Date != DateTime.MinValue
							? line.CheckRecipe.Date.ToString()
							: String.Empty;
						// For a sawed recipe, the series, number and date form a prefix for the
						// tag value.
						exceededNomenclature = $"ps={line.CheckRecipe.Series}&dn={line.CheckRecipe.Number}&&781&dd={date}&";
					}

					// Before format 1.2, lines with codes get tag 1084 holding 1085 "mdlp" and
					// 1086 ending with the address's id.
					if (line.Sgtins.Count > 0 && _ffd != FFD.V1_2) {
						var billofentryId = check.Address.HonestSignId;
						dev.TagNumber = 1084;
						dev.FNBeginSTLVTag();
						var tagId = dev.TagID;
						dev.TagID = tagId;
						dev.TagNumber = 1085;
						dev.TagType = 7;
						dev.TagValueStr = "mdlp";
						dev.FNAddTag();
						dev.TagID = tagId;
						dev.TagNumber = 1086;
						dev.TagType = 7;
						dev.TagValueStr = exceededNomenclature + "sid" + billofentryId + "&"; //sid('Код_Таможни')
						dev.FNAddTag();
						dev.FNSendSTLVTag();
					}
					if (line.Multiplicity == 1) {
						// Each code prints as quantity 1 and the rest prints without a code; for
						// example, quantity 5 with 3 codes gives three lines of 1 and one of 2.
						var left = line.Quantity - line.Sgtins.Count;
						foreach (var sgtin in line.Sgtins) {
							PrintLine(dev, line, 1, exceededNomenclature, sgtin);
						}
						if (left > 0) {
							PrintLine(dev, line, left, exceededNomenclature);
						}
					}
					else {
						// Such a line prints once with its first code, if any.
						PrintLine(dev, line, line.Quantity, exceededNomenclature, line.Sgtins.FirstOrDefault());
					}
					if (line.DiscontSum > 0) {
						Print(dev, $" Сумма без скидки : {line.RetailSum:0.00}");
						Print(dev, $" Скидка : {line.DiscontSum:0.00}");
					}
				}
				if (!String.IsNullOrEmpty(check.EmailOrPhone)) {
					dev.CustomerEmail = check.EmailOrPhone;
					CheckErrorCode(dev, dev.FNSendCustomerEmail());
				}

				SetLoginAttributes(login, dev);
				dev.CheckSubTotal();
				var sum1 = dev.Summ1;
				// Payment goes to the first sum and card payment to the second; the other sums are
				// zeroed.
				dev.Summ1 = check.Payment;
				dev.Summ2 = check.PaymentByCard;
				dev.Summ3 = 0;
				dev.Summ4 = 0;
				dev.Summ5 = 0;
				dev.Summ6 = 0;
				dev.Summ7 = 0;
				dev.Summ8 = 0;
				dev.Summ9 = 0;
				dev.Summ10 = 0;
				dev.Summ11 = 0;
				dev.Summ12 = 0;
				dev.Summ13 = 0;
				dev.Summ14 = 0;
				dev.Summ15 = 0;
				dev.Summ16 = 0;
				// Rounding is passed in hundredths and truncated, so 0.37 becomes 37.
				dev.RoundingSumm = (int)(100 * check.SumRounding);
				dev.TaxValue1 = 0;
				dev.TaxValue2 = 0;
				dev.TaxValue3 = 0;
				dev.TaxValue4 = 0;
				dev.TaxValue5 = 0;
				dev.TaxValue6 = 0;
				dev.TaxType = group;
				dev.StringForPrinting = "";
				CheckErrorCode(dev, dev.FNCloseCheckEx());
				//DocumentNumber не 0 если документ успешно закрыт
				check.KKMCheckNumber = dev.DocumentNumber.ToString();
				check.KKMDocNumber = dev.DocumentNumber.ToString();
				check.KKMFdNumber = dev.DocumentNumber.ToString();
				check.KKMFiscalSign = dev.FiscalSignAsString;
				check.KKMStatus = KKMStatus.Commited;
				// The closed document is looked up to read back its sum and date.
				CheckErrorCode(dev, dev.FNFindDocument());
				check.KKMSum = dev.Summ1;
				// The driver returns date and time separately, so they are combined here.
				check.KKMDate = ((DateTime) dev.Date).Add(((DateTime) dev.Time).TimeOfDay);
				CheckErrorCode(dev, dev.WaitForPrinting());
				check.KKMStatus = KKMStatus.Printed;
				lastError = null;
			}
			catch (Exception e) {
				lastError = e;
				throw;
			}
			finally {
				dev.Disconnect();
			}
		}
	}
}
