/*
 * Holds TORG-12 waybill print fields with display labels, prefilled from WaybillSettings. Bank
 * details that are empty are dropped with their labels. To, Payer and Reason are left unset by the
 * constructor.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace DrateMex.Net.Client.Models.Print
{
	[Description("Товарная накладная ТОРГ-12")]
	public class Torg12Settings
	{
		[Display(Name = "Структурное подразделение")]
		public string Address { get; set; }
		[Display(Name = "Грузоотправитель")]
		public string From { get; set; }
		[Display(Name = "Грузополучатель")]
		public string To { get; set; }
		[Display(Name = "Поставщик")]
		public string Supplier { get; set; }
		[Display(Name = "Плательщик")]
		public string Payer { get; set; }
		[Display(Name = "Основание")]
		public string Reason { get; set; }

		public Torg12Settings(WaybillSettings waybillSettings)
		{
			var bank = !string.IsNullOrEmpty(waybillSettings.Bank) ? "Банк  " + waybillSettings.Bank : "";
			var bik = !string.IsNullOrEmpty(waybillSettings.Bik) ? "БИК " + waybillSettings.Bik : "";
			// The escaped backslash yields the literal text р\с before the account.
			var account = !string.IsNullOrEmpty(waybillSettings.Account) ? "р\\с " + waybillSettings.Account : "";
			var korrAccount = !string.IsNullOrEmpty(waybillSettings.KorrAccount) ? "корр\\с " + waybillSettings.KorrAccount : "";

			Address = waybillSettings.BelongsToAddress.NameExt;
			// The parts are joined with single spaces even when empty, so with only Account 123
			// the text ends in "  р\с 123 ".
			From = waybillSettings.FullName + ", " + waybillSettings.Address + ", " + bank + " " + bik + " " + account +
				" " + korrAccount;
			Supplier = waybillSettings.FullName + ", " + waybillSettings.Address;
		}
	}
}
