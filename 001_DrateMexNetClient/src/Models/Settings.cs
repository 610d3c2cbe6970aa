using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Common.NHibernate;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// The company-wide settings shared by the workstations (one row).
	/// </summary>
	public class Settings
	{
		public virtual Guid Id { get; set; }
		public virtual bool IsNew { get; set; }

		public virtual IList<WaybillSettings> Waybills { get; set; } = new List<WaybillSettings>();
		public virtual IList<MarkupConfig> Markups { get; set; } = new List<MarkupConfig>();
		[Ignore]
		public virtual SpecialMarkups SpecialMarkups { get; set; } = new SpecialMarkups();
		[Ignore]
		public virtual WaybillProtocolDocumentSettings WaybillProtocolDoc { get; set; } = new WaybillProtocolDocumentSettings();

		public virtual Rounding Rounding { get; set; }
		public virtual Rounding UnpackingRounding { get; set; }
		public virtual KKMTaxation KKMTaxation { get; set; }
		// Cash desk devices: the fiscal register, the bank terminal, the receipt rounding, the non-fiscal printer, the
		// scanner's device name filter and keystroke timeout (ms).
		public virtual CheckPrintingType CheckPrintingType { get; set; }
		public virtual BankTerminalType TerminalType { get; set; }
		public virtual Rounding CheckRounding { get; set; }
		public virtual string CheckPrinter { get; set; }
		public virtual string BarcodeDev { get; set; }
		public virtual int BarcodeTimeout { get; set; } = 200;
		// Markup over the purchase price and the price cap of sales without a stock lot.
		public virtual decimal Up { get; set; }
		public virtual decimal MaxCost { get; set; }
		public virtual bool FreeSale { get; set; }
		public virtual bool LoadPriceWithLeaders { get; set; }
		// The till offers the stock of the same international name after a product is added.
		public virtual bool ShowRelatedProducts { get; set; }
		// Months before expiry from which goods count as junk.
		public virtual int JunkPeriod { get; set; }
		public virtual Address StaticAddress { get; set; }

		// Auto-order (ADR) settings.
		public virtual DateTime? ADRLastRecalc { get; set; }
		public virtual bool ADRMandatory { get; set; }
		public virtual uint ADRMandatoryQuantity { get; set; }
		public virtual bool ADRMarketing { get; set; }
		public virtual uint ADRAnalyzeOrderDays { get; set; }
		public virtual uint ADRWaybillDays { get; set; }
		public virtual uint ADROrderQuantityDays { get; set; }
		public virtual uint ADRThresholdQuantityDays { get; set; }

		// Marking system (Честный знак): the signing certificate's label (DigitalSignature.GetListCertificate),
		// the API client id and secret, the API address (empty: HsClient.DefaultUrl), and the age in days of
		// received but unconfirmed waybill codes that are returned to the supplier (0: never).
		public virtual string HsCert { get; set; }
		public virtual string HsClientId { get; set; }
		public virtual string HsClientSecret { get; set; }
		public virtual string HsUrl { get; set; }
		public virtual int HsAutoReturnOlderThan { get; set; }

		public virtual bool UseProxy { get; set; }
		public virtual string ProxyHost { get; set; }
		public virtual int? ProxyPort { get; set; }
		public virtual string ProxyUserName { get; set; }
		public virtual string ProxyPassword { get; set; }

		/// <summary>
		/// The proxy of the settings, or null to let the system proxy apply.
		/// </summary>
		public virtual IWebProxy GetProxy()
		{
			if (!UseProxy || String.IsNullOrEmpty(ProxyHost))
				return null;
			var proxy = new WebProxy(ProxyHost, ProxyPort.GetValueOrDefault(80));
			if (!String.IsNullOrEmpty(ProxyUserName))
				proxy.Credentials = new NetworkCredential(ProxyUserName, ProxyPassword);
			return proxy;
		}

		/// <summary>
		/// Message handlers the settings put in front of every request; the settings define none
		/// of their own.
		/// </summary>
		public virtual IEnumerable<DelegatingHandler> Handlers()
		{
			return Enumerable.Empty<DelegatingHandler>();
		}
	}
}
