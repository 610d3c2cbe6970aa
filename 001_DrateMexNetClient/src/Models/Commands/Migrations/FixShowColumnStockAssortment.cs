/*
 * Flips one character in the settings file from "2" to "0". It finds "StockAssortment.Stocks",
 * then the next "Остаток" after it, then the next "Visible" after that, and checks the character
 * 10 positions past "Visible". The file is rewritten only when that character is "2". A missing or
 * empty file, or any marker not found, leaves the file unchanged.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System.Data.Common;
	using System.IO;
	using Client.Config;

	public class FixShowColumnStockAssortment : IDataMigration
	{
		public uint ExecuteOrder => 22;

		public void Up(DbConnection connection)
		{
			var config = new Config();
			var fileInfo = new FileInfo(config.SettingsPath);
			if(!fileInfo.Exists || fileInfo.Length == 0)
				return;
			var fileConfigText = string.Empty;
			using (var streamReader = new StreamReader(config.SettingsPath))
			{
				fileConfigText = streamReader.ReadToEnd();
			}
			var startStocks = fileConfigText.IndexOf("StockAssortment.Stocks");
			// IndexOf returns -1 when the text is absent; "<= 0" also treats a match at position 0
			// as absent.
			if(startStocks <= 0)
				return;
			// The offset is relative to the substring, so absolute positions are sums: startStocks
			// + startResidue.
			var startResidue = fileConfigText.Substring(startStocks).IndexOf("Остаток");
			if(startResidue <= 0)
				return;
			var startVisible = fileConfigText.Substring(startStocks + startResidue).IndexOf("Visible");
			if(startVisible <= 0)
				return;
			// Example: if "Visible" starts at absolute position 100, the character at 110 is
			// checked and, if "2", replaced.
			if(fileConfigText.Substring(startStocks + startResidue + startVisible + 10, 1) == "2")
			{
				fileConfigText = fileConfigText.Substring(0, startStocks + startResidue + startVisible + 10) + "0" + fileConfigText.Substring(startStocks + startResidue + startVisible + 11);
				using (var streamWriter = new StreamWriter(config.SettingsPath))
				{
					streamWriter.Write(fileConfigText);
				}
			}
		}
	}
}
