/*
 * Holds print settings for a price agreement protocol. Setup copies the document number and date
 * from a waybill and returns the same instance, so it can follow construction in one expression.
 * Setup leaves Person1Name untouched.
 */
using DrateMex.Net.Client.Models.Results;
using Common.NHibernate;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace DrateMex.Net.Client.Models.Print
{
	[Description("Настройка печати протокола согласования цен")]
	public class WaybillProtocolDocumentSettings
	{
		public WaybillProtocolDocumentSettings() { }

		public WaybillProtocolDocumentSettings Setup(Waybill waybill)
		{
			ProviderDocumentId = waybill.ProviderDocumentId;
			DocumentDate = waybill.DocumentDate;
			return this;
		}

		[Display(Name = "Протокол №", Order = 0)]
		[Ignore]
		public string ProviderDocumentId { get; set; }

		[Display(Name = "Дата", Order = 1)]
		[Ignore]
		public DateTime DocumentDate { get; set; }

		[Display(Name = "Уполномоченное лицо", Order = 3)]
		public string Person1Name { get; set; }
	}
}
