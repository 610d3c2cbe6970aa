/*
 * Whether a check is a sale to a buyer or a return; SaleBuyer is zero.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.Inventory
{
	public enum CheckType
	{
		//Покупатель-продажа
		[Description("Продажа")]
		SaleBuyer,
		//Покупатель-возврат
		[Description("Возврат")]
		CheckReturn
	}
}
