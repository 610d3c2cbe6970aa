// Stand-in for the ATOL driver 10 managed wrapper (Atol.Drivers10.Fptr.Fptr): only the members DrateMex.Net calls.
// No device behind it: it answers as a connected register without errors (FFD 1.05, shift closed at start) and keeps
// the state the program reads back: open shift, open receipt and its sum, receipt and fiscal document counters, the
// date and fiscal sign of the last document, the cash sale and refund totals of the shift, the driver settings.
// The state belongs to the process (one register), not to the wrapper instance. Parameter ids are the numbers
// DrateMex.Net sends (its LIBFPTR_* constants).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Atol.Drivers10.Fptr
{
	public class Fptr
	{
		const int ParamText = 65536, ParamReceiptType = 65545, ParamReportType = 65546, ParamSerialNumber = 65559,
			ParamPaymentType = 65564, ParamPaymentSum = 65565, ParamDataType = 65587, ParamDateTime = 65590,
			ParamShiftState = 65592, ParamReceiptNumber = 65597, ParamDocumentNumber = 65598, ParamReceiptSum = 65600,
			ParamUnitVersion = 65603, ParamRomVersion = 65604, ParamSum = 65613, ParamFnDataType = 65622,
			ParamTagValue = 65624, ParamFiscalSign = 65626, ParamFfdVersion = 65627, ParamPrice = 65632,
			ParamQuantity = 65633, ParamCommodityName = 65631, ParamDocumentClosed = 65644, ParamGtin = 65696, ParamDocumentPrinted = 65709,
			ParamAwaitingValidation = 65850, ParamValidationResult = 65886;
		const int DtStatus = 0, DtSellSum = 7, DtShiftState = 14, DtReceiptState = 15, DtKkmInfo = 16;
		const int FnDtFnInfo = 2, FnDtLastDocument = 5, FnDtFfdVersions = 7, FnDtDocumentByNumber = 13;
		const int RtCloseShift = 0, RtX = 1, RtLastDocument = 2, RtDocumentByNumber = 7;
		const int PtCash = 0;
		const int ErrorDocumentNotFound = 1, ErrorNoReceipt = 2, ErrorNotOpened = 3;

		// The register: one per process.
		static readonly object sync = new object();
		static bool shiftOpen;
		static int receiptType;
		static decimal receiptSum, cashPaid;
		static uint receiptNumber, documentNumber, shiftNumber;
		static DateTime lastDocumentDate = DateTime.Now;
		static string lastFiscalSign = "0";
		static decimal cashSell, cashSellReturn, cashInDrawer;
		static string settings = "{}";

		readonly Dictionary<int, object> input = new Dictionary<int, object>();
		readonly Dictionary<int, object> output = new Dictionary<int, object>();
		bool opened;
		int error;
		string errorText = "Ошибок нет";

		/// <summary>
		/// This stub only makes sure the folder exists and loads nothing, unlike the real wrapper,
		/// which loads the driver library from this path.
		/// </summary>
		public Fptr(string libraryPath)
		{
			if (!Directory.Exists(libraryPath))
				Directory.CreateDirectory(libraryPath);
		}

		public int open() { opened = true; return Ok(); }
		public int close() { opened = false; return Ok(); }
		public void destroy() { opened = false; }
		public bool isOpened() => opened;
		public int errorCode() => error;
		public string errorDescription() => errorText;

		public void setParam(int id, int value) => input[id] = value;
		public void setParam(int id, uint value) => input[id] = value;
		public void setParam(int id, bool value) => input[id] = value;
		public void setParam(int id, double value) => input[id] = value;
		public void setParam(int id, string value) => input[id] = value;
		public void setParam(int id, byte[] value) => input[id] = value;
		public void setNonPrintableParam(int id, string value) => input[id] = value;
		public void setNonPrintableParam(int id, byte[] value) => input[id] = value;

		public uint getParamInt(int id) => output.TryGetValue(id, out var v) ? Convert.ToUInt32(v) : 0;
		public bool getParamBool(int id) => output.TryGetValue(id, out var v) && Convert.ToBoolean(v);
		public double getParamDouble(int id) => output.TryGetValue(id, out var v) ? Convert.ToDouble(v) : 0;
		public string getParamString(int id) => output.TryGetValue(id, out var v) ? Convert.ToString(v) : "";
		public byte[] getParamByteArray(int id) => output.TryGetValue(id, out var v) ? (byte[])v : new byte[0];
		public DateTime getParamDateTime(int id) => output.TryGetValue(id, out var v) ? (DateTime)v : DateTime.MinValue;

		public int queryData()
		{
			if (!opened)
				return Fail(ErrorNotOpened, "Соединение с ККТ не установлено");
			lock (sync) {
				switch (Int(ParamDataType)) {
					case DtStatus:
						output[ParamUnitVersion] = "ATOL stand-in";
						output[ParamRomVersion] = "1.0";
						output[ParamReceiptSum] = (double)receiptSum;
						output[ParamShiftState] = shiftOpen ? 1u : 0u;
						break;
					case DtSellSum:
						// Cash totals of the shift by receipt type (1 sale, 2 refund); other payment types are not kept.
						var cash = Int(ParamPaymentType) == PtCash;
						output[ParamSum] = (double)(!cash ? 0 : Int(ParamReceiptType) == 2 ? cashSellReturn : cashSell);
						break;
					case DtShiftState:
						output[ParamShiftState] = shiftOpen ? 1u : 0u;
						break;
					case DtReceiptState:
						output[ParamReceiptType] = (uint)receiptType;
						output[ParamReceiptNumber] = receiptNumber;
						output[ParamDocumentNumber] = documentNumber;
						output[ParamReceiptSum] = (double)receiptSum;
						break;
					case DtKkmInfo:
						// This stub always reports the same register serial number, unlike a real
						// register, which reports its own.
						output[ParamSerialNumber] = "00106700000001";
						break;
				}
			}
			return Ok();
		}

		public int fnQueryData()
		{
			if (!opened)
				return Fail(ErrorNotOpened, "Соединение с ККТ не установлено");
			lock (sync) {
				switch (Int(ParamFnDataType)) {
					case FnDtFnInfo:
						// This stub always reports the same fiscal storage serial number, unlike a
						// real device, which reports its own.
						output[ParamSerialNumber] = "9999078900000001";
						break;
					case FnDtLastDocument:
						output[ParamDocumentNumber] = documentNumber;
						output[ParamDateTime] = lastDocumentDate;
						output[ParamFiscalSign] = lastFiscalSign;
						break;
					case FnDtFfdVersions:
						output[ParamFfdVersion] = 105u;
						break;
					// This stub only checks that the number is in range and returns no data for
					// it, unlike the real driver, which reads the document from the fiscal
					// storage.
					case FnDtDocumentByNumber:
						if (Int(ParamDocumentNumber) == 0 || Int(ParamDocumentNumber) > documentNumber)
							return Fail(ErrorDocumentNotFound, "Документ не найден");
						break;
				}
			}
			return Ok();
		}

		public int operatorLogin() => Ok();

		public int openShift()
		{
			lock (sync) {
				shiftOpen = true;
				shiftNumber++;
				cashSell = cashSellReturn = 0;
				NewDocument();
			}
			return Print("Открытие смены " + shiftNumber);
		}

		public int openReceipt()
		{
			lock (sync) {
				if (!shiftOpen) {
					shiftOpen = true;
					shiftNumber++;
					NewDocument();
				}
				receiptType = Int(ParamReceiptType);
				receiptSum = cashPaid = 0;
			}
			return Ok();
		}

		public int registration()
		{
			if (receiptType == 0)
				return Fail(ErrorNoReceipt, "Чек не открыт");
			var sum = Math.Round((decimal)Double(ParamPrice) * (decimal)Double(ParamQuantity), 2);
			receiptSum += sum;
			return Print($"{Str(ParamCommodityName)} {Double(ParamQuantity)} x {Double(ParamPrice):0.00} = {sum:0.00}");
		}

		public int receiptTotal() => receiptType == 0 ? Fail(ErrorNoReceipt, "Чек не открыт") : Ok();

		public int payment()
		{
			if (receiptType == 0)
				return Fail(ErrorNoReceipt, "Чек не открыт");
			if (Int(ParamPaymentType) == PtCash)
				cashPaid += (decimal)Double(ParamPaymentSum);
			return Ok();
		}

		public int closeReceipt()
		{
			if (receiptType == 0)
				return Fail(ErrorNoReceipt, "Чек не открыт");
			lock (sync) {
				// Cash counts up to the receipt sum; the rest was change.
				var cash = Math.Min(cashPaid, receiptSum);
				if (receiptType == 2) {
					cashSellReturn += cash;
					cashInDrawer -= cash;
				}
				else {
					cashSell += cash;
					cashInDrawer += cash;
				}
				receiptNumber++;
				NewDocument();
				receiptType = 0;
			}
			return Print("Чек закрыт");
		}

		public int cancelReceipt()
		{
			receiptType = 0;
			receiptSum = cashPaid = 0;
			return Ok();
		}

		public int checkDocumentClosed()
		{
			output[ParamDocumentClosed] = receiptType == 0;
			output[ParamDocumentPrinted] = receiptType == 0;
			return Ok();
		}

		public int continuePrint() => Ok();

		public int report()
		{
			switch (Int(ParamReportType)) {
				case RtCloseShift:
					lock (sync) {
						shiftOpen = false;
						NewDocument();
					}
					return Print("Отчет о закрытии смены " + shiftNumber);
				case RtX:
					return Print($"X-отчет: продажи {cashSell:0.00}, возвраты {cashSellReturn:0.00}, в кассе {cashInDrawer:0.00}");
				case RtLastDocument:
					return Print("Копия документа " + documentNumber);
				case RtDocumentByNumber:
					if (Int(ParamDocumentNumber) == 0 || Int(ParamDocumentNumber) > documentNumber)
						return Fail(ErrorDocumentNotFound, "Документ не найден");
					return Print("Копия документа " + Int(ParamDocumentNumber));
			}
			return Ok();
		}

		public int printText() => Print(Str(ParamText));
		public int beginNonfiscalDocument() => Ok();
		public int endNonfiscalDocument() => Ok();

		public int cashIncome()
		{
			lock (sync) {
				cashInDrawer += (decimal)Double(ParamSum);
				NewDocument();
			}
			return Print($"Внесение {Double(ParamSum):0.00}");
		}

		public int cashOutcome()
		{
			lock (sync) {
				cashInDrawer -= (decimal)Double(ParamSum);
				NewDocument();
			}
			return Print($"Выплата {Double(ParamSum):0.00}");
		}

		// Packs the tag parameters set since the last call (ids below 65536) as TLV: 2-byte tag, 2-byte length, value,
		// little-endian as the fiscal storage uses.
		public int utilFormTlv()
		{
			var tlv = new List<byte>();
			foreach (var pair in input.Where(x => x.Key < 65536).OrderBy(x => x.Key).ToArray()) {
				var value = pair.Value as byte[] ?? Encoding.GetEncoding(866).GetBytes(Convert.ToString(pair.Value));
				tlv.AddRange(BitConverter.GetBytes((ushort)pair.Key));
				tlv.AddRange(BitConverter.GetBytes((ushort)value.Length));
				tlv.AddRange(value);
				input.Remove(pair.Key);
			}
			output[ParamTagValue] = tlv.ToArray();
			return Ok();
		}

		// The nomenclature code of a medicine: type, GTIN and serial.
		public int utilFormNomenclature()
		{
			var code = new List<byte> { 0x44, 0x4D };
			code.AddRange(Encoding.ASCII.GetBytes(Str(ParamGtin) + Str(ParamSerialNumber)));
			output[ParamTagValue] = code.ToArray();
			return Ok();
		}

		// Marking code validation: the stand-in has no OFD, every code is checked at once and found correct.
		public int clearMarkingCodeValidationResult() => Ok();
		public int beginMarkingCodeValidation() => Ok();
		public int cancelMarkingCodeValidation() => Ok();

		public int getMarkingCodeValidationStatus()
		{
			output[ParamAwaitingValidation] = false;
			return Ok();
		}

		public int checkMarkingCodeValidationsReady()
		{
			output[ParamAwaitingValidation] = false;
			return Ok();
		}

		public int acceptMarkingCode()
		{
			output[ParamValidationResult] = 15u;
			return Ok();
		}

		public int declineMarkingCode() => Ok();
		/// <summary>
		/// This stub writes nothing, unlike the real driver, which writes the setting that was set
		/// before the call to the device.
		/// </summary>
		public int writeDeviceSetting() => Ok();

		public int setSettings(string value)
		{
			lock (sync)
				settings = value;
			return Ok();
		}

		public string getSettings()
		{
			lock (sync)
				return settings;
		}

		// The driver's own setup dialog: nothing to show, answers as if the user pressed OK.
		public int showProperties(int parentType, IntPtr parent) => 0;

		void NewDocument()
		{
			documentNumber++;
			lastDocumentDate = DateTime.Now;
			lastFiscalSign = ((uint)(documentNumber * 2654435761u % 4000000000u)).ToString();
		}

		// No paper: a printed document only has to succeed.
		int Print(string text) => Ok();

		int Ok()
		{
			error = 0;
			errorText = "Ошибок нет";
			return 0;
		}

		int Fail(int code, string text)
		{
			error = code;
			errorText = text;
			return -1;
		}

		int Int(int id) => input.TryGetValue(id, out var v) ? Convert.ToInt32(v) : 0;
		double Double(int id) => input.TryGetValue(id, out var v) ? Convert.ToDouble(v) : 0;
		string Str(int id) => input.TryGetValue(id, out var v) ? Convert.ToString(v) : "";
	}
}
