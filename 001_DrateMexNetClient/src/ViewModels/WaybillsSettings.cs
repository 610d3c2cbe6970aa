/*
 * Two edit models each copy one displayed amount from a waybill, the VAT-inclusive sum or the VAT
 * sum, into a settable property with a display label.
 */
using System.ComponentModel.DataAnnotations;
using DrateMex.Net.Client.Models;

namespace DrateMex.Net.Client.ViewModels
{
	public class EditUserSumSettings
	{
		[Display(Name = "Сумма с НДС")]
		public decimal UserSum { get; set; }

		/// <summary>
		/// The starting value is the waybill's displayed sum, and a null waybill throws here.
		/// </summary>
		public EditUserSumSettings(Waybill waybill)
		{
			UserSum = waybill.DisplayedSum;
		}
	}

	public class EditUserTaxSumSettings
	{
		[Display(Name = "Сумма НДС")]
		public decimal UserTaxSum { get; set; }

		public EditUserTaxSumSettings(Waybill waybill)
		{
			UserTaxSum = waybill.DisplayedTaxSum;
		}
	}
}
