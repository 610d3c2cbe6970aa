/*
 * Holds editable sums for a waybill: the sum with tax and the tax sum. Both start from the
 * waybill's displayed values, and the Display attributes give their field labels.
 */
using System.ComponentModel.DataAnnotations;
using System.Reactive.Linq;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.ViewModels
{
	public class EditSumSettings
	{
		[Display(Name = "Сумма с НДС")]
		public decimal UserSum { get; set; }
		[Display(Name = "Сумма НДС")]
		public decimal UserTaxSum { get; set; }

		public EditSumSettings(Waybill waybill)
		{
			UserSum = waybill.DisplayedSum;
			UserTaxSum = waybill.DisplayedTaxSum;
		}
	}
}
