using System;
using System.Linq.Expressions;
using Caliburn.Micro;
using Common.Tools;
using Devart.Data.MySql;
using log4net;
using static System.String;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		//ТОЛЬКО dynamic так как в таком случае привязка выполняется во время выполнения
		private void Repeat(dynamic dev)
		{
			CheckErrorCode(dev, dev.GetShortECRStatus());
			// Modes 1 to 3 resume the interrupted receipt with ContinuePrint. Any other mode, or a
			// mode that is not an int, reprints the last document instead.
			if (dev.ECRAdvancedMode is int mode
				&& mode >= 1
				&& mode <= 3) {
				CheckErrorCode(dev, dev.ContinuePrint());
				CheckErrorCode(dev, dev.WaitForPrinting());
			}
			else {
				CheckErrorCode(dev, dev.RepeatDocument());
				CheckErrorCode(dev, dev.WaitForPrinting());
			}
		}

		//ТОЛЬКО dynamic так как в таком случае привязка выполняется во время выполнения
		private void SetLoginAttributes(Login login, dynamic dev)
		{
			// Tag, type and value are set on the device before each FNSendTag, so the cashier's
			// name is sent before the tax number reuses the same fields.
			dev.TagNumber = 1021;
			dev.TagType = 7;
			dev.TagValueStr = login.Name;
			CheckErrorCode(dev, dev.FNSendTag());
			// The tax number tag is sent only when Inn is non-empty.
			if (!IsNullOrEmpty(login.Inn)) {
				dev.TagNumber = 1203;
				dev.TagType = 7;
				dev.TagValueStr = login.Inn;
				CheckErrorCode(dev, dev.FNSendTag());
			}
		}
	}
}
