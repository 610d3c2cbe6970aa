/*
 * Tax groups: without NDS, NDS 10%, NDS 20%, and the overall total.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public enum NDS
	{
		[Description("Без НДС")]
		WithOutNDS,
		[Description("НДС-10%")]
		NDS10,
		[Description("НДС-20%")]
		NDS20,
		[Description("Общая сумма")]
		Total
	}
}
