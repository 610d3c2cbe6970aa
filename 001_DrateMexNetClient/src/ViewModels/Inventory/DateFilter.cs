/*
 * Which date filters documents: receipt date (0) or document date (1).
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public enum DateFilter
	{
		[Description("Дата приходования")]
		CloseDate = 0,
		[Description("Дата документа")]
		DateDoc = 1
	}
}
