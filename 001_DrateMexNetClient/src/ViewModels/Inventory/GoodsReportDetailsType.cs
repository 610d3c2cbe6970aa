/*
 * Detail level of the goods report: none, down to documents, or down to stock lines, valued 0 to
 * 2.
 */
using System.ComponentModel;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.ViewModels.Offers;
using DrateMex.Net.Client.Views;
using Caliburn.Micro;
using DateFilter = DrateMex.Net.Client.ViewModels.Inventory.DateFilter;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public enum GoodsReportDetailsType
	{
		[Description("Без детализации")]
		NoDetails = 0,
		[Description("Детализация до документа")]
		DocDetails = 1,
		/// <summary>
		/// The finest level; each higher value adds detail below the previous one.
		/// </summary>
		[Description("Детализация до товарного остатка")]
		StockDetails = 2
	}
}
