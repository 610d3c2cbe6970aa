/*
 * Stores a cash receipt order for an address with its amount, VAT parts and contributor; the
 * document number, basis and accounts have preset defaults. Save stamps the current local time as
 * Date and inserts a new row through a stateless session.
 */
using System;
using DrateMex.Net.Client.Helpers;
using NHibernate;

namespace DrateMex.Net.Client.Models.Inventory
{
	public class CashReceiptOrder : BaseNotify
	{
		public virtual Guid Id { get; set; }
		public virtual bool IsNew { get; set; }
		public virtual uint AddressId { get; set; }
		public virtual DateTime Date { get; set; }
		public virtual decimal Amount { get; set; }
		public virtual decimal Nds10 { get; set; }
		public virtual decimal Nds20 { get; set; }
		public virtual string Contributor { get; set; }

		public virtual string DocNum { get; set; } = "№ 00001";
		public virtual string OrderBasisId { get; set; } = "Торговая выручка (наличные)";
		public virtual string Credit { get; set; } = "90.01.1";
		public virtual string Debit { get; set; } = "50.01";

		public CashReceiptOrder()
		{
			IsNew = true;
		}

		public virtual void Save(IStatelessSession session)
		{
			IsNew = true;
			Date = DateTime.Now;
			// Save only inserts, so each call writes a new row.
			session.Insert(this);
		}
	}
}
