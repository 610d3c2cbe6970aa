/*
 * Drives a fiscal cash register through the Fptr driver library to implement IKKM: receipts, cash
 * deposits and withdrawals, X and Z reports, reprints, daily cash totals and device settings.
 * Every public operation gets the one static Driver through Open. Open creates it on first use,
 * reapplies settings from atol10settings.json and opens the connection. By default it also
 * finishes or cancels a document left incomplete. Each call follows the driver's pattern: set
 * parameters, invoke a method, read result parameters, then run CheckError, which turns driver
 * error codes into KKMException. Check stores the fiscal data format version in the static _ffd,
 * and PrintLine and the marking-code helpers read it to choose the tags sent for each receipt
 * line.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;
using Atol.Drivers10.Fptr;
using Common.Tools;
using log4net;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace DrateMex.Net.Client.Models.Hardware
{
	/// <summary>
	/// The driver connection and the data format version are static fields, so all instances share
	/// one device session and the version that was read last.
	/// </summary>
	public class Atolv10 : IKKM
	{
		/// <summary>
		/// Numeric ids for driver parameters, data types, report and receipt types, payment, tax
		/// and taxation types and marking settings, passed as they stand to Dev calls.
		/// </summary>
		private const int LIBFPTR_PARAM_TEXT = 65536;
		private const int LIBFPTR_PARAM_RECEIPT_TYPE = 65545;
		private const int LIBFPTR_PARAM_REPORT_TYPE = 65546;
		private const int LIBFPTR_PARAM_SERIAL_NUMBER = 65559;
		private const int LIBFPTR_PARAM_PAYMENT_TYPE = 65564;
		private const int LIBFPTR_PARAM_PAYMENT_SUM = 65565;
		private const int LIBFPTR_PARAM_TAX_TYPE = 65569;
		private const int LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY = 65572;
		private const int LIBFPTR_PARAM_DATA_TYPE = 65587;
		private const int LIBFPTR_PARAM_DATE_TIME = 65590;
		private const int LIBFPTR_PARAM_SHIFT_STATE = 65592;
		private const int LIBFPTR_PARAM_RECEIPT_NUMBER = 65597;
		private const int LIBFPTR_PARAM_DOCUMENT_NUMBER = 65598;
		private const int LIBFPTR_PARAM_RECEIPT_SUM = 65600;
		private const int LIBFPTR_PARAM_UNIT_VERSION = 65603;
		private const int LIBFPTR_PARAM_ROM_VERSION = 65604;
		private const int LIBFPTR_PARAM_SUM = 65613;
		private const int LIBFPTR_PARAM_FN_DATA_TYPE = 65622;
		private const int LIBFPTR_PARAM_TAG_VALUE = 65624;
		private const int LIBFPTR_PARAM_FISCAL_SIGN = 65626;
		private const int LIBFPTR_PARAM_FFD_VERSION = 65627;
		private const int LIBFPTR_PARAM_COMMODITY_NAME = 65631;
		private const int LIBFPTR_PARAM_PRICE = 65632;
		private const int LIBFPTR_PARAM_QUANTITY = 65633;
		private const int LIBFPTR_PARAM_DOCUMENT_CLOSED = 65644;
		private const int LIBFPTR_PARAM_SETTING_ID = 65650;
		private const int LIBFPTR_PARAM_SETTING_VALUE = 65651;
		private const int LIBFPTR_PARAM_NOMENCLATURE_TYPE = 65695;
		private const int LIBFPTR_PARAM_GTIN = 65696;
		private const int LIBFPTR_PARAM_DOCUMENT_PRINTED = 65709;
		private const int LIBFPTR_PARAM_MARKING_CODE = 65760;
		private const int LIBFPTR_PARAM_MEASUREMENT_UNIT = 65826;
		private const int LIBFPTR_PARAM_CHECK_KIZ_IN_OFD = 65845;
		private const int LIBFPTR_PARAM_FRACTIONAL_QUANTITY_MODE = 65846;
		private const int LIBFPTR_PARAM_AWAITING_MARKING_CODE_VALIDATION = 65850;
		private const int LIBFPTR_PARAM_FRACTIONAL_QUANTITY_DENOMINATOR_UNIT = 65851;
		private const int LIBFPTR_PARAM_PI13_PROCESSING_MODE = 65852;
		private const int LIBFPTR_PARAM_FRACTIONAL_QUANTITY = 65853;
		private const int LIBFPTR_PARAM_NOMENCLATURE_CODE = 65854;
		private const int LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT = 65886;
		private const int LIBFPTR_PARAM_RECEIPT_CLIENT_EMAIL = 1008;
		private const int LIBFPTR_PARAM_OPERATOR_NAME = 1021;
		private const int LIBFPTR_PARAM_TAXATION_TYPE = 1055;
		private const int LIBFPTR_PARAM_OPERATOR_VATIN = 1203;
		private const int LIBFPTR_PARAM_MARKING_CODE_TYPE = 1212;
		private const int LIBFPTR_PARAM_MARKING_CODE_STATUS = 1214;
		private const int LIBFPTR_PARAM_MARKING_PROCESSING_MODE = 2108;

		private const int LIBFPTR_DT_STATUS = 0;
		private const int LIBFPTR_DT_SELL_SUM = 7;
		private const int LIBFPTR_DT_SHIFT_STATE = 14;
		private const int LIBFPTR_DT_RECEIPT_STATE = 15;
		private const int LIBFPTR_DT_KKM_INFO = 16;

		private const int LIBFPTR_FNDT_FN_INFO = 2;
		private const int LIBFPTR_FNDT_LAST_DOCUMENT = 5;
		private const int LIBFPTR_FNDT_FFD_VERSIONS = 7;
		private const int LIBFPTR_FNDT_DOCUMENT_BY_NUMBER = 13;

		private const int LIBFPTR_RT_CLOSE_SHIFT = 0;
		private const int LIBFPTR_RT_X = 1;
		private const int LIBFPTR_RT_LAST_DOCUMENT = 2;
		private const int LIBFPTR_RT_DOCUMENT_BY_NUMBER = 7;

		/// <summary>
		/// Receipt types go to LIBFPTR_PARAM_RECEIPT_TYPE, while the report types above go to
		/// LIBFPTR_PARAM_REPORT_TYPE, so LIBFPTR_RT_SELL and LIBFPTR_RT_X sharing the value 1 do
		/// not clash.
		/// </summary>
		private const int LIBFPTR_RT_SELL = 1;
		private const int LIBFPTR_RT_SELL_RETURN = 2;

		private const int LIBFPTR_PT_CASH = 0;
		private const int LIBFPTR_PT_ELECTRONICALLY = 1;

		private const int LIBFPTR_TAX_VAT18 = 1;
		private const int LIBFPTR_TAX_VAT10 = 2;
		private const int LIBFPTR_TAX_VAT0 = 5;
		private const int LIBFPTR_TAX_NO = 6;
		private const int LIBFPTR_TAX_VAT20 = 7;

		private const int LIBFPTR_TT_OSN = 1;
		private const int LIBFPTR_TT_USN_INCOME = 2;
		private const int LIBFPTR_TT_USN_INCOME_OUTCOME = 4;
		private const int LIBFPTR_TT_ENVD = 8;
		private const int LIBFPTR_TT_PATENT = 32;

		private const int LIBFPTR_NT_MEDICINES = 1;
		private const int LIBFPTR_MCT13_UNKNOWN = 1;
		private const int LIBFPTR_MCT13_UNKNOWN_BASE = 33;
		private const int LIBFPTR_MES_AUTOMATIC_OFFLINE = 4;
		private const int LIBFPTR_MPM_PASS_THROUGH = 0;
		private const int LIBFPTR_IU_PIECE = 256;
		private const int LIBFPTR_IU_ONE = 0;
		private const int LIBFPTR_FQM_F1C3_NO = 1;
		private const int LIBFPTR_FQM_F1C3_YES = 2;
		private const int LIBFPTR_PRM_ONLINE = 0;
		/// <summary>
		/// Stored in a marking code's KKTMarkingResult when its online validation does not end
		/// within the polling window in CheckSgtinFFD1_20.
		/// </summary>
		private const uint LIBFPTR_MCVR_GENERAL_ERROR = 999999;

		/// <summary>
		/// Device setting ids that ResetNetworkSettings writes, each paired with a zero value from
		/// DefaultCheckSettings.
		/// </summary>
		private const int LIBFPTR_SETTING_SERVER_MAX_COUNT_ERRORS = 1004;
		private const int LIBFPTR_SETTING_SERVER_CONNECTION_TIME = 1005;
		private const int LIBFPTR_SETTING_SERVER_RESPONSE_TIME = 1006;
		private const int LIBFPTR_SETTING_SERVER_TIMEOUT_BETWEEN_ERRORS = 1007;
		private const int LIBFPTR_SETTING_SERVER_OPEN_CONNECTION_TIME = 1008;

		private Settings _settings;

		public Atolv10(Settings settings)
		{
			_settings = settings;
		}

		/// <summary>
		/// Relative path, so File reads and writes resolve it against the process's current
		/// directory; ShowProperties writes it and TryApplySettings reads it.
		/// </summary>
		private static string settingsFile
		{
			get { return "atol10settings.json"; }
		}

		/// <summary>
		/// Checks the result of the last Dev call. Error codes 44 and 45 become OutOfPaperException
		/// wrapping a KKMException with the driver's description. Any other code goes to
		/// Driver.CheckError, and a KKMException raised there is logged with its code and rethrown
		/// unchanged.
		/// </summary>
		public void CheckError(Driver driver)
		{
			try
			{
				var errCode = driver.Dev.errorCode();
				if (errCode == 44 || errCode == 45)
				{
					throw new Exceptions.OutOfPaperException(
						new KKMException(errCode, driver.Dev.errorDescription()),
						this);
				}
				driver.CheckError();
			}
			catch (KKMException ex)
			{
				_log.Error(String.Format("Код ошибки: {0}", ex.ErrorCode), ex);
				throw;
			}
		}

		/// <summary>
		/// Clears a document left over from an earlier call before new work starts; Open runs it
		/// unless told not to. A closed but unprinted document is finished with continuePrint, and
		/// when that call returns 0 or more the method stops there. Otherwise a receipt still open,
		/// shown by a nonzero receipt type, is cancelled so later operations start with no receipt
		/// open.
		/// </summary>
		protected void CheckStatus(Driver driver)
		{
			var checkDocumentClosed = driver.Dev.checkDocumentClosed();

			if (driver.Dev.getParamBool(LIBFPTR_PARAM_DOCUMENT_CLOSED) &&
				!driver.Dev.getParamBool(LIBFPTR_PARAM_DOCUMENT_PRINTED))
			{
				var resAlert = driver.Dev.continuePrint();
				if (resAlert >= 0)
				{
					CheckError(driver);
					return;
				}
			}

			driver.Query(LIBFPTR_DT_RECEIPT_STATE);
			if (driver.Dev.getParamInt(LIBFPTR_PARAM_RECEIPT_TYPE) != 0)
			{
				driver.Dev.cancelReceipt();
				CheckError(driver);
			}
		}

		/// <summary>
		/// Registers one sale or return receipt and writes the device's results back into check:
		/// model, serial, check and document numbers, sum, FN serial, date, FD number, fiscal sign
		/// and status. The order of steps matters: format version, reprint shortcuts, shift
		/// opening, FFD 1.2 code validation, receipt opening, lines, total, payments, closing.
		/// infoStep receives progress messages and may be null.
		/// </summary>
		public void Check(App app, Login login, Check check, Action<ProgressInfo> infoStep)
		{
			var driver = Open();

			if (infoStep == null)
				infoStep = _ => { };

			// The format version is read on every call and kept in the static _ffd, because
			// PrintLine and AddFFD1_20 branch on it for every line.
			driver.Dev.setParam(LIBFPTR_PARAM_FN_DATA_TYPE, LIBFPTR_FNDT_FFD_VERSIONS);
			driver.Dev.fnQueryData();
			CheckError(driver);
			_ffd = (FFD)driver.Dev.getParamInt(LIBFPTR_PARAM_FFD_VERSION);
			// A check already marked Closed with a numeric KKMDocNumber is not registered again.
			// If the fiscal storage finds that document (error code 0), the last document is
			// printed as a report and the check becomes Printed. If the lookup fails, registration
			// continues below.
			if (check.KKMStatus == KKMStatus.Closed && int.TryParse(check.KKMDocNumber, out int docNumber))
			{
				driver.Dev.setParam(LIBFPTR_PARAM_FN_DATA_TYPE, LIBFPTR_FNDT_DOCUMENT_BY_NUMBER);
				driver.Dev.setParam(LIBFPTR_PARAM_DOCUMENT_NUMBER, docNumber);
				driver.Dev.fnQueryData();
				if (driver.Dev.errorCode() == 0)
				{
					driver.Dev.setParam(LIBFPTR_PARAM_REPORT_TYPE, LIBFPTR_RT_LAST_DOCUMENT);
					driver.Dev.report();
					CheckError(driver);
					check.KKMStatus = KKMStatus.Printed;
					return;
				}
			}

			// A shift state of 0 is treated as a closed shift, so the operator is logged in and a
			// shift is opened before any receipt.
			driver.Query(LIBFPTR_DT_SHIFT_STATE);
			if (driver.Dev.getParamInt(LIBFPTR_PARAM_SHIFT_STATE) == 0)
			{
				infoStep(new ProgressInfo("Открываем смену в ККМ"));
				driver.SetLogin(login);
				driver.Dev.openShift();
				CheckError(driver);
				driver.Dev.checkDocumentClosed();
				CheckError(driver);
			}

			driver.Query(LIBFPTR_DT_STATUS);
			check.KKMModel = driver.Dev.getParamString(LIBFPTR_PARAM_UNIT_VERSION);
			check.KKMROMVersion = driver.Dev.getParamString(LIBFPTR_PARAM_ROM_VERSION);

			driver.SetLogin(login);
			driver.Dev.setParam(LIBFPTR_PARAM_DATA_TYPE, LIBFPTR_DT_KKM_INFO);
			driver.Dev.queryData();
			CheckError(driver);
			check.KKMSerialNumber = driver.Dev.getParamString(LIBFPTR_PARAM_SERIAL_NUMBER);

			// The number of the last fiscal document decides between reprinting and registering
			// below.
			driver.Dev.setParam(LIBFPTR_PARAM_FN_DATA_TYPE, LIBFPTR_FNDT_LAST_DOCUMENT);
			driver.Dev.fnQueryData();
			CheckError(driver);

			var lastFdNumber = (int)driver.Dev.getParamInt(LIBFPTR_PARAM_DOCUMENT_NUMBER);

			// A stored FD number not above the last one means this check already reached the
			// fiscal storage. That document is printed again and the check is marked Printed and
			// deferred instead of being registered twice. Example: KKMFdNumber "121" with last FD
			// 121 prints document 121; with last FD 120 the check is registered anew.
			if (!String.IsNullOrEmpty(check.KKMFdNumber) 
				&& int.TryParse(check.KKMFdNumber, out int fdNumber)
				&& (fdNumber <= lastFdNumber))
			{
				driver.Dev.setParam(LIBFPTR_PARAM_REPORT_TYPE, LIBFPTR_RT_DOCUMENT_BY_NUMBER);
				driver.Dev.setParam(LIBFPTR_PARAM_DOCUMENT_NUMBER, fdNumber);
				driver.Dev.report();
				check.KKMStatus = KKMStatus.Printed;
				check.IsDeferred = true;
				return;
			}

			// Stored before the receipt is opened so a retry after a later failure in this method
			// can take the branch above. Example: last FD 120 stores "121", and the real number
			// read after closeReceipt overwrites it.
			check.KKMFdNumber = (lastFdNumber + 1).ToString();

			// Per-line VAT rates are sent only under OSN taxation; every other mode registers
			// lines with no VAT.
			var taxation = GetTaxation(check.Taxation);
			var printVatSumsForEachLine = taxation == LIBFPTR_TT_OSN;
			// 1 for sale and 2 for return, the same values as LIBFPTR_RT_SELL and
			// LIBFPTR_RT_SELL_RETURN.
			var receiptType = 1;
			if (check.CheckType == CheckType.CheckReturn)
				receiptType = 2;

			// Under FFD 1.2 all marking codes are validated before the receipt is opened. Earlier
			// validation results are cleared and a pending validation is cancelled. Each code's
			// result is then saved in KKTMarkingResult for AddSgtinFFD1_20 to send at
			// registration.
			if (_ffd == FFD.V1_2)
			{
				driver.Dev.clearMarkingCodeValidationResult();
				driver.Dev.getMarkingCodeValidationStatus();
				var awaitingMarkingCodeValidation = driver.Dev.getParamBool(LIBFPTR_PARAM_AWAITING_MARKING_CODE_VALIDATION);
				if (awaitingMarkingCodeValidation)
					driver.Dev.cancelMarkingCodeValidation();

				foreach (var line in check.Lines.Where(x => x.IsMarking && !x.NoSgtinKatMark2))
				{
					// Lines with Multiplicity other than 1 check only their first code, matching
					// the single position PrintLine registers for them.
					var sgtins = line.Multiplicity != 1 ? line.Sgtins.Take(1) : line.Sgtins;
					foreach (var sgtin in sgtins)
					{
						infoStep(new ProgressInfo($"ФФД1.2: Проверка КИЗ '{sgtin.Sgtin}' в ОФД для\n'{line.Product}'\n\n" +
							$"  Отмена данной операции невозможна!"));
						CheckSgtinFFD1_20(driver, line, sgtin);
					}
				}
			}

			// These receipt parameters are sent with openReceipt; an empty EmailOrPhone sends no
			// client contact.
			driver.Dev.setParam(LIBFPTR_PARAM_RECEIPT_TYPE, receiptType);
			driver.Dev.setParam(LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY, check.NotPrintPaperCheck);
			driver.Dev.setParam(LIBFPTR_PARAM_TAXATION_TYPE, taxation);
			if (!String.IsNullOrEmpty(check.EmailOrPhone))
				driver.Dev.setParam(LIBFPTR_PARAM_RECEIPT_CLIENT_EMAIL, check.EmailOrPhone);

			infoStep(new ProgressInfo($"Регистрация чека в ККТ"));
			try
			{
				driver.Dev.openReceipt();
				CheckError(driver);

				driver.Dev.setParam(LIBFPTR_PARAM_DATA_TYPE, LIBFPTR_DT_RECEIPT_STATE);
				driver.Dev.queryData();
				CheckError(driver);

				// The receipt and document numbers reported right after opening are stored plus
				// one as this check's numbers. Example: reported 41 and 120 give "42" and "121".
				check.KKMCheckNumber = (driver.Dev.getParamInt(LIBFPTR_PARAM_RECEIPT_NUMBER) + 1).ToString();
				check.KKMDocNumber = (driver.Dev.getParamInt(LIBFPTR_PARAM_DOCUMENT_NUMBER) + 1).ToString();

				foreach (var line in check.Lines)
				{
					// Prescription data for a sawed recipe is folded into the marking sender
					// string, and DateTime.MinValue counts as no date, leaving dd empty. Other
					// lines use an empty prefix.
					var rcptDict = string.Empty;
					if (line.CheckRecipe != null)
					{
						if (line.CheckRecipe.IsSawed)
						{
							var date = line.CheckRecipe.Date != DateTime.MinValue ? line.CheckRecipe.Date.ToString() : string.Empty;
							rcptDict = $"ps={line.CheckRecipe.Series} &dn= {line.CheckRecipe.Number}&&781&dd={date}&";
						}
					}

					// Before FFD 1.2, lines with codes get tags 1085 and 1086, which utilFormTlv
					// packs into one TLV set as non-printable tag 1084. The code relies on it
					// going out with the registration call in PrintLine.
					if ((line.Sgtins.Count > 0) && _ffd != FFD.V1_2)
					{
						string sid = check.Address.HonestSignId;

						driver.Dev.setParam(1085, "mdlp");
						driver.Dev.setParam(1086, $"{rcptDict}sid{sid}&");
						driver.Dev.utilFormTlv();
						byte[] arrSenderInfo = driver.Dev.getParamByteArray(LIBFPTR_PARAM_TAG_VALUE);
						driver.Dev.setNonPrintableParam(1084, arrSenderInfo);
					}

					byte[] arrSenderInfoFFD1_20 = null;
					// Under FFD 1.2, tags 1262 to 1265 are packed into a TLV that is not set here.
					// It is passed to PrintLine, where AddSgtinFFD1_20 sends it as tag 1260 for
					// each coded position.
					if ((line.Sgtins.Count > 0) && _ffd == FFD.V1_2)
					{
						string sid = check.Address.HonestSignId;

						driver.Dev.setParam(1262, "020");
						driver.Dev.setParam(1263, "14.12.2018");
						driver.Dev.setParam(1264, "1556");
						driver.Dev.setParam(1265, $"tm=mdlp&{rcptDict}sid={sid}&");
						driver.Dev.utilFormTlv();
						arrSenderInfoFFD1_20 = driver.Dev.getParamByteArray(LIBFPTR_PARAM_TAG_VALUE);

					}

					// Under OSN, Nds 0, 10 and 18 pick the matching rate, and anything else,
					// including a line with no Stock, falls to VAT20. Example: Nds 20 or null
					// gives LIBFPTR_TAX_VAT20; without OSN every line is LIBFPTR_TAX_NO.
					var varTaxType = LIBFPTR_TAX_NO;
					if (printVatSumsForEachLine)
					{
						if (line.Stock?.Nds == 0)
							varTaxType = LIBFPTR_TAX_VAT0;
						else if (line.Stock?.Nds == 10)
							varTaxType = LIBFPTR_TAX_VAT10;
						else if (line.Stock?.Nds == 18)
							varTaxType = LIBFPTR_TAX_VAT18;
						else
							varTaxType = LIBFPTR_TAX_VAT20;
					}

					// With Multiplicity 1, each marking code becomes its own one-unit position and
					// only the uncoded rest is registered as a plain position. Example: Quantity 5
					// with 3 codes gives three coded positions and one position of 2; with 5 codes
					// no plain position is printed.
					if (line.Multiplicity == 1)
					{
						var singleLineQty = line.Quantity;
						if (line.IsMarking && !line.NoSgtinKatMark2)
						{
							singleLineQty = line.Quantity - line.Sgtins.Count;
							foreach (var sgtin in line.Sgtins)
								PrintLine(driver, line, varTaxType, line.GetCheckQuntity(decimal.One), sgtin, arrSenderInfoFFD1_20);
						}

						if (singleLineQty > 0)
						{
							PrintLine(driver, line, varTaxType, singleLineQty, ffdsenderInfo: arrSenderInfoFFD1_20);
						}

					}
					else
					{
						// A line whose Multiplicity is not 1 is registered as one position with its
						// first marking code, if any.
						PrintLine(driver, line, varTaxType, line.GetCheckQuntity(line.Quantity), line.Sgtins.FirstOrDefault(), arrSenderInfoFFD1_20);
					}

					// Discount lines are printed as text after the position they belong to and do
					// not change the registered amounts.
					if (line.DiscontSum > 0)
					{
						driver.WriteLine(String.Format(" Сумма без скидки : {0:0.00}", line.RetailSum));
						driver.WriteLine(String.Format(" Скидка : {0:0.00}", line.DiscontSum));
					}
				}

				if (check.DiscountSum > 0)
				{
					driver.WriteLine(String.Format("ИТОГ по чеку без скидки : {0}", check.RetailSum));
					driver.WriteLine(String.Format("ИТОГ скидка : {0}", check.DiscountSum));
				}

				// Bonus figures are printed as text only; none of them is sent as a payment.
				if (check.BonusCard != null)
				{
					var calcBonuses = check.BonusCard.CalcAmountRound(check.Sum);
					driver.WriteLine(String.Format("Начислено баллов за покупку {0}", calcBonuses));
					driver.WriteLine(String.Format("Использовано балов при покупке {0}", check.BonusAmountInPoints));
					driver.WriteLine(String.Format("Баллов накоплено {0}", check.BonusCard.Amount));
				}

				// The total is check.Sum converted to double. Payments follow, card before cash,
				// each sent only when positive, so a check paid only in cash sends a single
				// payment.
				driver.Dev.setParam(LIBFPTR_PARAM_SUM, (double)check.Sum);
				driver.Dev.receiptTotal();
				CheckError(driver);

				if (check.PaymentByCard > 0)
				{
					driver.Dev.setParam(LIBFPTR_PARAM_PAYMENT_TYPE, LIBFPTR_PT_ELECTRONICALLY);
					driver.Dev.setParam(LIBFPTR_PARAM_PAYMENT_SUM, (double)check.PaymentByCard);
					driver.Dev.payment();
					CheckError(driver);
				}

				if (check.Payment > 0)
				{
					driver.Dev.setParam(LIBFPTR_PARAM_PAYMENT_TYPE, LIBFPTR_PT_CASH);
					driver.Dev.setParam(LIBFPTR_PARAM_PAYMENT_SUM, (double)check.Payment);
					driver.Dev.payment();
					CheckError(driver);
				}

				// After payments under FFD 1.2 with any marking code, the driver is polled up to
				// 100 times at 50 ms intervals, stopping once the awaiting-validation flag is
				// reported set. Running out of attempts raises no error, and closing continues.
				var containsSgtins = check.Lines.Any(x => x.Sgtins.Count > 0);

				if (containsSgtins && (_ffd == FFD.V1_2))
				{
					infoStep(new ProgressInfo($"Ожидание завершение обмена КИЗ с ОФД"));

					int validationAttempts = 100;
					while (validationAttempts-- > 0)
					{
						driver.Dev.checkMarkingCodeValidationsReady();
						Thread.Sleep(50);
						if (driver.Dev.getParamBool(LIBFPTR_PARAM_AWAITING_MARKING_CODE_VALIDATION))
							break;
					}

				}

				// Sum and FN serial are read while the receipt is still open. KKMStatus is set to
				// Commited before closeReceipt, so if closing throws, the finally block still
				// starts from that state.
				driver.Dev.setParam(LIBFPTR_PARAM_DATA_TYPE, LIBFPTR_DT_STATUS);
				driver.Dev.queryData();
				CheckError(driver);
				check.KKMSum = (decimal)driver.Dev.getParamDouble(LIBFPTR_PARAM_RECEIPT_SUM);

				driver.Dev.setParam(LIBFPTR_PARAM_FN_DATA_TYPE, LIBFPTR_FNDT_FN_INFO);
				driver.Dev.fnQueryData();
				CheckError(driver);
				check.KKMFnNumber = driver.Dev.getParamString(LIBFPTR_PARAM_SERIAL_NUMBER).ToString();

				check.KKMStatus = KKMStatus.Commited;
				driver.Dev.closeReceipt();
				CheckError(driver);

				// After closing, the last fiscal document is the receipt just registered, so its
				// date, real FD number and fiscal sign replace the values stored above.
				driver.Dev.setParam(LIBFPTR_PARAM_FN_DATA_TYPE, LIBFPTR_FNDT_LAST_DOCUMENT);
				driver.Dev.fnQueryData();
				CheckError(driver);

				check.KKMDate = driver.Dev.getParamDateTime(LIBFPTR_PARAM_DATE_TIME);
				check.KKMFdNumber = driver.Dev.getParamInt(LIBFPTR_PARAM_DOCUMENT_NUMBER).ToString();
				check.KKMFiscalSign = driver.Dev.getParamString(LIBFPTR_PARAM_FISCAL_SIGN);
			}
			finally
			{
				// Runs on success and failure alike. A closed document marks the check Closed and
				// a printed one marks it Printed, the latter winning when both hold; with neither
				// flag the earlier status stays.
				driver.Dev.checkDocumentClosed();
				if (driver.Dev.getParamBool(LIBFPTR_PARAM_DOCUMENT_CLOSED))
					check.KKMStatus = KKMStatus.Closed;
				if (driver.Dev.getParamBool(LIBFPTR_PARAM_DOCUMENT_PRINTED))
					check.KKMStatus = KKMStatus.Printed;
			}
		}

		/// <summary>
		/// Maps the check's taxation mode to a driver taxation type; modes other than the four
		/// listed fall back to LIBFPTR_TT_ENVD. Example: KKMTaxation.USNIncome gives
		/// LIBFPTR_TT_USN_INCOME.
		/// </summary>
		private int GetTaxation(KKMTaxation taxationMode)
		{
			int curTaxation = LIBFPTR_TT_ENVD;
			switch (taxationMode)
			{
				case KKMTaxation.OPS:
					curTaxation = LIBFPTR_TT_OSN;
					break;
				case KKMTaxation.USNIncome:
					curTaxation = LIBFPTR_TT_USN_INCOME;
					break;
				case KKMTaxation.USNIncomeOutgo:
					curTaxation = LIBFPTR_TT_USN_INCOME_OUTCOME;
					break;
				case KKMTaxation.PSN:
					curTaxation = LIBFPTR_TT_PATENT;
					break;
			}
			return curTaxation;
		}

		/// <summary>
		/// Values ResetNetworkSettings writes to the marking server settings; all five are 0.
		/// </summary>
		private struct DefaultCheckSettings
		{
			public const int RepeatCount = 0;
			public const int ConnectionTime = 0;
			public const int ResponseTime = 0;
			public const int Timeout = 0;
			public const int OpenConnectionTime = 0;
		}

		/// <summary>
		/// Rebuilds a raw marking code by keeping known fields and inserting the group separator
		/// character 0x1D between them. A code of at least 31 characters starting with "01" keeps
		/// its first 31 characters. A "91" or "93" field at index 31 adds 6 characters, and a "92"
		/// field at index 37 adds 46 more. Any other code is returned unchanged.
		/// </summary>
		private static string NormalizeSgtin(string barcode)
		{
			string normalized = String.Empty;
			char groupSeparator = (char)0x1D;

			if (barcode.Length >= 31 && barcode.Substring(0, 2) == "01")
			{
				normalized = barcode.Substring(0, 31);

				// Example: a 40-character code starting "01" with "91" at index 31 yields 31
				// characters, a separator and 6 characters, 38 in all; the rest is dropped.
				if (barcode.Length >= (31 + 6))
				{
					if (barcode.Substring(31, 2) == "91" || barcode.Substring(31, 2) == "93")
					{
						normalized = normalized + groupSeparator.ToString() + barcode.Substring(31, 6);
					}
				}

				// This field is checked on its own, so a "92" field is appended even when no "91"
				// or "93" field precedes it at index 31.
				if (barcode.Length >= (37 + 46) && barcode.Substring(37, 2) == "92")
				{
					normalized = normalized + groupSeparator.ToString() + barcode.Substring(37, 46);
				}
			}
			else
			{
				normalized = barcode;
			}

			return normalized;
		}

		/// <summary>
		/// FFD 1.0 marking: the code's first 14 characters as GTIN and the next 13 as serial are
		/// packed by utilFormNomenclature into tag 1162, so Sgtin needs at least 27 characters or
		/// Substring throws. Tag 1191 carries "mdlp", plus the fraction for split packs. Example:
		/// Quantity 3 and Multiplicity 10 give "mdlp3/10&amp;".
		/// </summary>
		private static void AddSgtinFFD1_0(Driver driver, CheckLine line, CheckLineSgtin sgtin)
		{
			driver.Dev.setParam(LIBFPTR_PARAM_NOMENCLATURE_TYPE, LIBFPTR_NT_MEDICINES);
			driver.Dev.setParam(LIBFPTR_PARAM_GTIN, sgtin.Sgtin.Substring(0, 14));
			driver.Dev.setParam(LIBFPTR_PARAM_SERIAL_NUMBER, sgtin.Sgtin.Substring(14, 13));
			driver.Dev.utilFormNomenclature();

			byte[] nomenclature = driver.Dev.getParamByteArray(LIBFPTR_PARAM_TAG_VALUE);
			driver.Dev.setParam(1162, nomenclature);

			if (line.Multiplicity == 1)
				driver.Dev.setNonPrintableParam(1191, "mdlp");
			else
				driver.Dev.setNonPrintableParam(1191, $"mdlp{line.Quantity:0}/{line.Multiplicity}&");
		}

		/// <summary>
		/// FFD 1.05 and 1.1 send the 1.0 tags plus a fixed marking code type and status.
		/// </summary>
		private static void AddSgtinFFD1_15(Driver driver, CheckLine line, CheckLineSgtin sgtin)
		{
			AddSgtinFFD1_0(driver, line, sgtin);

			driver.Dev.setParam(LIBFPTR_PARAM_MARKING_CODE_TYPE, (uint)1);
			driver.Dev.setParam(LIBFPTR_PARAM_MARKING_CODE_STATUS, 4u);
		}

		/// <summary>
		/// Runs for every FFD 1.2 position, coded or not. A marked line that requires codes gets
		/// LIBFPTR_MCT13_UNKNOWN_BASE and any other line gets LIBFPTR_MCT13_UNKNOWN, with offline
		/// status and pass-through processing.
		/// </summary>
		private static void AddFFD1_20(Driver driver, CheckLine line)
		{
			driver.Dev.setParam(LIBFPTR_PARAM_NOMENCLATURE_TYPE, LIBFPTR_NT_MEDICINES);
			driver.Dev.setParam(LIBFPTR_PARAM_MARKING_CODE_TYPE,
				(line.IsMarking && !line.NoSgtinKatMark2) ? LIBFPTR_MCT13_UNKNOWN_BASE : LIBFPTR_MCT13_UNKNOWN);
			driver.Dev.setParam(LIBFPTR_PARAM_MARKING_CODE_STATUS, (uint)LIBFPTR_MES_AUTOMATIC_OFFLINE);
			driver.Dev.setParam(LIBFPTR_PARAM_MARKING_PROCESSING_MODE, (uint)LIBFPTR_MPM_PASS_THROUGH);
		}
		/// <summary>
		/// Registration-time tags for one code: the shared code and quantity tags, the validation
		/// result CheckSgtinFFD1_20 saved on the sgtin, and the sender TLV from Check as tag 1260.
		/// </summary>
		private static void AddSgtinFFD1_20(Driver driver, CheckLine line, CheckLineSgtin sgtin, byte[] ffdsenderInfo)
		{
			intAddSgtinFFD1_20(driver, line, sgtin);
			driver.Dev.setParam(LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT, sgtin.KKTMarkingResult);
			driver.Dev.setParam(1260, ffdsenderInfo);
		}

		/// <summary>
		/// Tags shared by validation and registration, so the code and quantity checked online
		/// match what is registered.
		/// </summary>
		private static void intAddSgtinFFD1_20(Driver driver, CheckLine line, CheckLineSgtin sgtin)
		{
			driver.Dev.setParam(LIBFPTR_PARAM_MEASUREMENT_UNIT, LIBFPTR_IU_PIECE);
			// A raw code is normalized before sending; without one, Sgtin is sent as stored.
			driver.Dev.setParam(LIBFPTR_PARAM_MARKING_CODE, !String.IsNullOrEmpty(sgtin.RawSgtin) ? NormalizeSgtin(sgtin.RawSgtin) : sgtin.Sgtin);
			// Whole units send no fractional quantity, while a split pack sends one unit with the
			// fraction as a string. Example: Quantity 3 and Multiplicity 10 send quantity 1.0 and
			// "3/10".
			if (line.Multiplicity == 1)
			{
				driver.Dev.setParam(LIBFPTR_PARAM_FRACTIONAL_QUANTITY_MODE, LIBFPTR_FQM_F1C3_NO);
			}
			else
			{
				driver.Dev.setParam(LIBFPTR_PARAM_QUANTITY, 1.0);
				driver.Dev.setParam(LIBFPTR_PARAM_FRACTIONAL_QUANTITY_MODE, LIBFPTR_FQM_F1C3_YES);
				driver.Dev.setParam(LIBFPTR_PARAM_FRACTIONAL_QUANTITY_DENOMINATOR_UNIT, LIBFPTR_IU_ONE);
				driver.Dev.setParam(LIBFPTR_PARAM_FRACTIONAL_QUANTITY, $"{line.Quantity:0}/{line.Multiplicity}");

			}
			driver.Dev.setParam(LIBFPTR_PARAM_PI13_PROCESSING_MODE, (uint)LIBFPTR_PRM_ONLINE);
		}

		/// <summary>
		/// Validates one code online while no receipt is open. It sends the code tags with an OFD
		/// check request, waits 100 ms, then polls up to 100 times at 50 ms intervals until the
		/// awaiting flag is reported set. A driver error during polling throws.
		/// </summary>
		private void CheckSgtinFFD1_20(Driver driver, CheckLine line, CheckLineSgtin sgtin)
		{
			intAddSgtinFFD1_20(driver, line, sgtin);
			driver.Dev.setParam(LIBFPTR_PARAM_CHECK_KIZ_IN_OFD, true);
			driver.Dev.beginMarkingCodeValidation();
			CheckError(driver);
			Thread.Sleep(100);

			int awaitingResultAttempts = 100;
			while (awaitingResultAttempts-- > 0)
			{
				driver.Dev.getMarkingCodeValidationStatus();
				CheckError(driver);
				if (driver.Dev.getParamBool(LIBFPTR_PARAM_AWAITING_MARKING_CODE_VALIDATION))
					break;
				Thread.Sleep(50);
			}
			// The post-decrement leaves the counter at -1 only when every attempt ran without a
			// break, so 0 or more means the flag was seen. In that case the code is accepted and
			// the device's result stored; otherwise it is declined and LIBFPTR_MCVR_GENERAL_ERROR
			// is stored. Example: a break on the first poll leaves 99.
			if (awaitingResultAttempts >= 0)
			{
				driver.Dev.acceptMarkingCode();
				CheckError(driver);
				sgtin.KKTMarkingResult = driver.Dev.getParamInt(LIBFPTR_PARAM_MARKING_CODE_ONLINE_VALIDATION_RESULT);
			}
			else
			{
				driver.Dev.declineMarkingCode();
				CheckError(driver);
				sgtin.KKTMarkingResult = LIBFPTR_MCVR_GENERAL_ERROR;
			}
		}

		/// <summary>
		/// Registers one receipt position. Under FFD 1.2 the tags from AddFFD1_20 come first. A
		/// code then adds the tags for the current format, while a line without one may add its
		/// 13-digit nomenclature code. Name, price, quantity and tax type go last with
		/// registration.
		/// </summary>
		private void PrintLine(Driver driver, CheckLine line, int taxType, decimal quantity, CheckLineSgtin sgtin = null, byte[] ffdsenderInfo = null)
		{
			var productName = line.Product;

			if (_ffd == FFD.V1_2)
				AddFFD1_20(driver, line);

			if (sgtin != null)
			{
				// FFD.Unknown sends no code tags; any version value not named here is treated like
				// 1.2.
				switch (_ffd)
				{
					case FFD.V1:
						AddSgtinFFD1_0(driver, line, sgtin);
						break;
					case FFD.V1_05:
					case FFD.V1_1:
						AddSgtinFFD1_15(driver, line, sgtin);
						break;
					case FFD.V1_2:
						AddSgtinFFD1_20(driver, line, sgtin, ffdsenderInfo);
						break;
					case FFD.Unknown:
						break;
					default:
						AddSgtinFFD1_20(driver, line, sgtin, ffdsenderInfo);
						break;
				}
				// A coded position always registers one unit, whatever quantity the caller passed,
				// and is priced for that unit.
				quantity = 1;
			}
			else
			{
				// Only a code that is exactly 13 characters after trimming and parses as an
				// unsigned number is sent. Before FFD 1.2 it goes in tag 1162 as the number's
				// big-endian bytes, with the first two bytes overwritten by 0x45 and 0x0D. Under
				// 1.2 the string goes in the nomenclature code parameter.
				if (!String.IsNullOrEmpty(line.NomenclatureCode) && line.NomenclatureCode.Trim().Length == 13)
				{
					ulong ean13 = 0;
					if (ulong.TryParse(line.NomenclatureCode.Trim(), out ean13))
					{
						if (_ffd != FFD.V1_2)
						{
							byte[] bcRecord = BigEndian.GetBytes(ean13);
							bcRecord[0] = 0x45;
							bcRecord[1] = 0x0D;
							driver.Dev.setParam(1162, bcRecord);
						}
						else
						{
							driver.Dev.setParam(LIBFPTR_PARAM_NOMENCLATURE_CODE, line.NomenclatureCode);
						}

					}
				}
			}

			// В ККТ Атол, имя товара в позиции чека не должно быть длиннее 128 символов.
			if (productName.Length > 128)
				productName = productName.Substring(0, 128);

			driver.Dev.setParam(LIBFPTR_PARAM_COMMODITY_NAME, productName);
			// GetPriceForCheck receives the quantity actually registered, so coded positions are
			// priced for 1.
			driver.Dev.setParam(LIBFPTR_PARAM_PRICE, (double)line.GetPriceForCheck(quantity));
			driver.Dev.setParam(LIBFPTR_PARAM_QUANTITY, (double)quantity);
			driver.Dev.setParam(LIBFPTR_PARAM_TAX_TYPE, taxType);
			driver.Dev.registration();
			CheckError(driver);
		}

		private static ILog _log = LogManager.GetLogger(typeof(Atolv10));

		/// <summary>
		/// Wraps one Fptr instance. Init and error code 6 replace it in place, so callers holding
		/// this Driver keep working with the new instance.
		/// </summary>
		public class Driver : IDisposable
		{
			public Fptr Dev;

			public Driver()
			{
				InitDev();
			}

			public void Init()
			{
				Dispose();
				InitDev();
			}

			/// <summary>
			/// Looks up the driver's install directory in the HKLM registry value INSTALL_DIR and
			/// loads the library from its bin folder. A missing value throws FileNotFoundException,
			/// which also surfaces from the constructor and from Init.
			/// </summary>
			private void InitDev()
			{
				var driverPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ATOL\Drivers\10.0\KKT", "INSTALL_DIR", null);
				if (driverPath == null)
					throw new FileNotFoundException("Driver not installed");
				driverPath = Path.Combine(driverPath, "bin");
				Dev = new Fptr(driverPath);
			}

			/// <summary>
			/// Closes and destroys Dev but leaves the field set, so Init can reuse this object by
			/// creating a new Dev.
			/// </summary>
			public void Dispose()
			{
				Dev?.close();
				Dev?.destroy();
			}

			/// <summary>
			/// Registers the operator name, and the INN only when present, for the documents that
			/// follow; Check and the cash and report methods call it before their fiscal
			/// operations.
			/// </summary>
			public void SetLogin(Login login)
			{
				Dev.setParam(LIBFPTR_PARAM_OPERATOR_NAME, login.Name);
				if (!String.IsNullOrEmpty(login.Inn))
					Dev.setParam(LIBFPTR_PARAM_OPERATOR_VATIN, login.Inn);
				Dev.operatorLogin();
				CheckError();
			}

			/// <summary>
			/// Prints one text line; inside an open receipt or nonfiscal document it becomes part
			/// of that document.
			/// </summary>
			public void WriteLine(string text)
			{
				Dev.setParam(LIBFPTR_PARAM_TEXT, text);
				Dev.printText();
				CheckError();
			}

			/// <summary>
			/// Runs a data query of the given type and leaves the result in Dev's output parameters
			/// for getParam calls.
			/// </summary>
			public void Query(int dateType)
			{
				Dev.setParam(LIBFPTR_PARAM_DATA_TYPE, dateType);
				Dev.queryData();
				CheckError();
			}

			/// <summary>
			/// Throws KKMException for any nonzero error code. Code 6 recreates Dev first, so the
			/// next call starts on a new driver instance. A description reporting exhausted fiscal
			/// document storage is replaced by a longer message for the user.
			/// </summary>
			public void CheckError()
			{
				var errCode = Dev.errorCode();
				if (errCode != 0)
				{
					var desc = Dev.errorDescription();
					if (errCode == 6)
						Init();
					if (desc.Contains("Ресурс хранения ФД исчерпан"))
						throw new KKMException(errCode,
							"Ресурс хранения ФД исчерпан. " +
							"Вам необходимо обратится в сервисный центр по обслуживанию ККМ для исправления. " +
							"RenveLia ни как не может помочь в решении этого вопроса.");
					throw new KKMException(errCode, desc);
				}
			}
		}


		/// <summary>
		/// Shared by every Atolv10 instance and created on the first Open.
		/// </summary>
		private static Driver globalDriver;

		/// <summary>
		/// Settings are reapplied on every call, before the connection is opened if it is closed.
		/// Passing false skips CheckStatus, leaving a pending document for the caller to inspect.
		/// </summary>
		private Driver Open(bool clearIncompleteCheck = true)
		{
			if (globalDriver == null)
				globalDriver = new Driver();

			TryApplySettings(globalDriver);

			if (!globalDriver.Dev.isOpened())
			{
				globalDriver.Dev.open();
				globalDriver.CheckError();
			}

			if (clearIncompleteCheck)
				CheckStatus(globalDriver);

			return globalDriver;
		}

		/// <summary>
		/// Registers a cash deposit of amount after operator login; WithdrawalCash follows the same
		/// steps with cashOutcome.
		/// </summary>
		public void DepositCash(App app, Login login, decimal amount)
		{
			var driver = Open();
			driver.SetLogin(login);
			driver.Dev.setParam(LIBFPTR_PARAM_SUM, (double)amount);
			driver.Dev.cashIncome();
			CheckError(driver);
		}

		public int GetOFDMessageCount()
		{
			return 0;
		}

		public string GetSerialNumber()
		{
			var driver = Open();
			driver.Dev.setParam(LIBFPTR_PARAM_DATA_TYPE, LIBFPTR_DT_KKM_INFO);
			driver.Dev.queryData();
			CheckError(driver);
			var res = driver.Dev.getParamString(LIBFPTR_PARAM_SERIAL_NUMBER);
			CheckError(driver);
			return res;
		}

		/// <summary>
		/// Returns the last fiscal document number from the fiscal storage, the same value Check
		/// compares against KKMFdNumber.
		/// </summary>
		public uint GetLastFdNumber()
		{
			var driver = Open();
			driver.Dev.setParam(LIBFPTR_PARAM_FN_DATA_TYPE, LIBFPTR_FNDT_LAST_DOCUMENT);
			driver.Dev.fnQueryData();
			CheckError(driver);
			return driver.Dev.getParamInt(LIBFPTR_PARAM_DOCUMENT_NUMBER);
		}

		/// <summary>
		/// Prints value as a single nonfiscal document between the begin and end calls.
		/// </summary>
		public void PrintDoc(string value)
		{
			var driver = Open();
			driver.Dev.beginNonfiscalDocument();
			CheckError(driver);
			driver.WriteLine(value);
			driver.Dev.endNonfiscalDocument();
			CheckError(driver);
		}

		public void RepeatLastCheck()
		{
			var driver = Open();
			driver.Dev.setParam(LIBFPTR_PARAM_REPORT_TYPE, LIBFPTR_RT_LAST_DOCUMENT);
			driver.Dev.report();
			CheckError(driver);
		}

		/// <summary>
		/// Opens without CheckStatus so the pending document can be examined. Returns false only
		/// when an unclosed receipt was cancelled, meaning the check needs registering again.
		/// Returns true when a print was continued, the last check was reprinted, or the document
		/// was already closed. Example: a null check with a closed, printed document returns true
		/// without printing.
		/// </summary>
		public bool RepeatIncompleteLastCheck(Check check)
		{
			var driver = Open(false);
			driver.Dev.checkDocumentClosed();
			CheckError(driver);

			// Если чек закрыт но не напечатан повторим печать.
			if (check == null || (check != null && check.KKMStatus == KKMStatus.Closed))
			{
				if (!driver.Dev.getParamBool(LIBFPTR_PARAM_DOCUMENT_PRINTED))
				{
					var resAlert = driver.Dev.continuePrint();
					if (resAlert >= 0)
					{
						CheckError(driver);
						return true;
					}
				}
			}

			// A check already Closed or Printed gets the last document printed again through
			// RepeatLastCheck, which opens with CheckStatus.
			if ((check != null && check.KKMStatus == KKMStatus.Closed) ||
				(check != null && check.KKMStatus == KKMStatus.Printed))
			{
				RepeatLastCheck();
				return true;
			}

			// Если чек не закрыт, отменим чек, так чтоб пробить новый.
			if (!driver.Dev.getParamBool(LIBFPTR_PARAM_DOCUMENT_CLOSED))
			{
				driver.Dev.cancelReceipt();
				CheckError(driver);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Opens the driver's settings dialog on a separate Driver, not the shared one, after
		/// loading saved settings into it. A return value of 0 saves the dialog's settings JSON to
		/// settingsFile, which Open applies on later calls.
		/// </summary>
		public void ShowProperties(IntPtr windowHandle)
		{
			var driver = new Driver();
			TryApplySettings(driver);
			var ret = driver.Dev.showProperties(0, windowHandle);
			if (ret == 0)
			{
				var settings = driver.Dev.getSettings();
				File.WriteAllText(settingsFile, settings);
			}

			CheckError(driver);
		}

		/// <summary>
		/// A missing or empty file leaves the driver settings unchanged. Any exception, including a
		/// KKMException from CheckError, is logged and swallowed, so a bad settings file does not
		/// stop Open.
		/// </summary>
		public void TryApplySettings(Driver driver)
		{
			if (!File.Exists(settingsFile))
				return;

			try
			{
				var settings = File.ReadAllText(settingsFile);
				if (String.IsNullOrEmpty(settings))
					return;
				driver.Dev.setSettings(settings);
				CheckError(driver);
			}
			catch (Exception e)
			{
				_log.Error("Ошибка при загрузке настроек драйвера из файла " + settingsFile, e);
			}
		}

		public void WithdrawalCash(App app, Login login, decimal amount)
		{
			var driver = Open();
			driver.SetLogin(login);

			driver.Dev.setParam(LIBFPTR_PARAM_SUM, (double)amount);
			driver.Dev.cashOutcome();
			CheckError(driver);
		}

		/// <summary>
		/// Cancels an open receipt, shown by a nonzero receipt type, before printing the X report;
		/// ZReport does the same before closing the shift.
		/// </summary>
		public void XReport(App app, Login login)
		{
			var driver = Open();
			driver.SetLogin(login);
			driver.Query(LIBFPTR_DT_RECEIPT_STATE);
			if (driver.Dev.getParamInt(LIBFPTR_PARAM_RECEIPT_TYPE) != 0)
			{
				driver.Dev.cancelReceipt();
				CheckError(driver);
			}

			driver.Dev.setParam(LIBFPTR_PARAM_REPORT_TYPE, LIBFPTR_RT_X);
			driver.Dev.report();
			CheckError(driver);
		}

		public void ZReport(App app, Login login)
		{
			var driver = Open();
			driver.SetLogin(login);
			driver.Query(LIBFPTR_DT_RECEIPT_STATE);
			if (driver.Dev.getParamInt(LIBFPTR_PARAM_RECEIPT_TYPE) != 0)
			{
				driver.Dev.cancelReceipt();
				CheckError(driver);
			}
			driver.Dev.setParam(LIBFPTR_PARAM_REPORT_TYPE, LIBFPTR_RT_CLOSE_SHIFT);
			driver.Dev.report();
			CheckError(driver);
			driver.Dev.checkDocumentClosed();
			CheckError(driver);
		}

		/// <summary>
		/// Set by Check from the fiscal storage and read by PrintLine and its helpers. It is
		/// static, so it holds the version from the most recent Check on any instance.
		/// </summary>
		private static FFD _ffd;

		/// <summary>
		/// Cash sales minus cash returns as reported by two sell-sum queries. Example: 1500.00 in
		/// cash sales and 200.00 in cash returns give 1300.00.
		/// </summary>
		public decimal GetDailySale(Login login)
		{
			var daySell = GetDailySell();
			var daySellReturn = GetDailySellReturn();
			var daySale = daySell - daySellReturn;
			return daySale;
		}

		/// <summary>
		/// Queries the sell-sum total filtered by cash payment and receipt type and converts the
		/// driver's double to decimal. GetDailySellReturn differs only in the receipt type, and
		/// each call goes through Open and CheckStatus.
		/// </summary>
		private decimal GetDailySell()
		{
			var driver = Open();
			driver.Dev.setParam(LIBFPTR_PARAM_DATA_TYPE, LIBFPTR_DT_SELL_SUM);
			driver.Dev.setParam(LIBFPTR_PARAM_PAYMENT_TYPE, LIBFPTR_PT_CASH);
			driver.Dev.setParam(LIBFPTR_PARAM_RECEIPT_TYPE, LIBFPTR_RT_SELL);
			driver.Dev.queryData();
			CheckError(driver);
			var res = Convert.ToDecimal(driver.Dev.getParamDouble(LIBFPTR_PARAM_SUM));
			CheckError(driver);
			return res;
		}

		private decimal GetDailySellReturn()
		{
			var driver = Open();
			driver.Dev.setParam(LIBFPTR_PARAM_DATA_TYPE, LIBFPTR_DT_SELL_SUM);
			driver.Dev.setParam(LIBFPTR_PARAM_PAYMENT_TYPE, LIBFPTR_PT_CASH);
			driver.Dev.setParam(LIBFPTR_PARAM_RECEIPT_TYPE, LIBFPTR_RT_SELL_RETURN);
			driver.Dev.queryData();
			CheckError(driver);

			var res = Convert.ToDecimal(driver.Dev.getParamDouble(LIBFPTR_PARAM_SUM));
			CheckError(driver);
			return res;
		}

		/// <summary>
		/// Writes each DefaultCheckSettings value to its device setting in turn. An error stops at
		/// that setting, leaving those already written in place, and the log entries follow only
		/// after all five succeed.
		/// </summary>
		public void ResetNetworkSettings()
		{
			var driver = Open();
			driver.Dev.setParam(LIBFPTR_PARAM_SETTING_ID, LIBFPTR_SETTING_SERVER_MAX_COUNT_ERRORS);
			driver.Dev.setParam(LIBFPTR_PARAM_SETTING_VALUE, DefaultCheckSettings.RepeatCount);
			driver.Dev.writeDeviceSetting();
			CheckError(driver);

			driver.Dev.setParam(LIBFPTR_PARAM_SETTING_ID, LIBFPTR_SETTING_SERVER_CONNECTION_TIME);
			driver.Dev.setParam(LIBFPTR_PARAM_SETTING_VALUE, DefaultCheckSettings.ConnectionTime);
			driver.Dev.writeDeviceSetting();
			CheckError(driver);

			driver.Dev.setParam(LIBFPTR_PARAM_SETTING_ID, LIBFPTR_SETTING_SERVER_RESPONSE_TIME);
			driver.Dev.setParam(LIBFPTR_PARAM_SETTING_VALUE, DefaultCheckSettings.ResponseTime);
			driver.Dev.writeDeviceSetting();
			CheckError(driver);

			driver.Dev.setParam(LIBFPTR_PARAM_SETTING_ID, LIBFPTR_SETTING_SERVER_TIMEOUT_BETWEEN_ERRORS);
			driver.Dev.setParam(LIBFPTR_PARAM_SETTING_VALUE, DefaultCheckSettings.Timeout);
			driver.Dev.writeDeviceSetting();
			CheckError(driver);

			driver.Dev.setParam(LIBFPTR_PARAM_SETTING_ID, LIBFPTR_SETTING_SERVER_OPEN_CONNECTION_TIME);
			driver.Dev.setParam(LIBFPTR_PARAM_SETTING_VALUE, DefaultCheckSettings.OpenConnectionTime);
			driver.Dev.writeDeviceSetting();
			CheckError(driver);

			_log.Info("Сброшены сетевые настройки сервера маркировки.");
			_log.Info("Установлены следующие параметры:");
			_log.Info($"Количество повторов при проверке КМ - {DefaultCheckSettings.RepeatCount}");
			_log.Info($"Время открытия соединения при проверке КМ - {DefaultCheckSettings.ConnectionTime}");
			_log.Info($"Время ожидания ответа при проверке КМ - {DefaultCheckSettings.ResponseTime}");
			_log.Info($"Время задержки перед повтором при проверке КМ - {DefaultCheckSettings.Timeout}");
			_log.Info($"Время открытого соединения при проверке КМ - {DefaultCheckSettings.OpenConnectionTime}");
		}
	}
}
