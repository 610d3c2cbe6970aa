/*
 * Prints multi-line text on a device's receipt ribbon through a dynamic driver object: any open
 * document is cancelled, each line is printed and checked, then the paper is fed and cut.
 */
using System;
using System.IO;
using Common.Tools;

namespace DrateMex.Net.Client.Models.Inventory
{
	public partial class ShtrihM : IKKM
	{
		private void Print(dynamic dev, String text)
		{
			dev.UseReceiptRibbon = true;
			dev.UseJournalRibbon = false;
			dev.StringForPrinting = text;
			CheckErrorCode(dev, dev.PrintString());
		}

		public void PrintDoc(string value)
		{
			dynamic dev = Create();
			dev.UseJournalRibbon = false;
			dev.UseReceiptRibbon = true;
			try {
				dev.FNCancelDocument();
				dev.CancelCheck();
				var reader = new StringReader(value);
				// The loop ends when ReadLine returns null, so an empty string prints no lines but
				// still feeds and cuts.
				while (true) {
					var text = reader.ReadLine();
					if (text == null)
						break;

					dev.StringForPrinting = text;
					CheckErrorCode(dev, dev.PrintString());
				}
				dev.StringQuantity = 3;
				dev.FeedDocument();
				dev.CutType = true;
				dev.CutCheck();
			}
			finally {
				// The device is disconnected even when a print or check step throws.
				dev.Disconnect();
			}
		}
	}
}
