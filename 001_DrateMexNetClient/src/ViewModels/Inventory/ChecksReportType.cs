/*
 * Check report layout: detailed or totals only.
 */
using System.ComponentModel;
using DrateMex.Net.Client.Controls;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public enum ChecksReportType
	{
		[Description("Подробный отчет")]
		Detailed,
		[Description("Итоговый отчет")]
		Total
	}
}
