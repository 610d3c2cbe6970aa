using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using NHibernate;
using NHibernate.Linq;

namespace DrateMex.Net.Client.Models
{
	// Stock totals of one address at a date, counted by document (accounting) dates; the sync
	// brings them. The goods report by document date starts its balances from them.
	public class DocSnapshoot
	{
		public virtual Guid Id { get; set; }
		public virtual uint AddressId { get; set; }
		public virtual DateTime Date { get; set; }
		public virtual decimal SupplierAmount { get; set; }
		public virtual decimal RetailAmount { get; set; }
		public virtual decimal StockAmount { get; set; }
		public virtual decimal RetailMarkup { get; set; }

		// The snapshots of the addresses at the latest date not after begin (one date for all, the
		// report counts the movements from it). None stored gives an empty list; when all of them are
		// later than begin the history is not deep enough.
		public static List<DocSnapshoot> GetSnapshoots(IStatelessSession session, DateTime begin, uint[] addressIds)
		{
			var query = session.Query<DocSnapshoot>().Where(x => addressIds.Contains(x.AddressId));
			var date = query.Where(x => x.Date <= begin).Select(x => (DateTime?)x.Date).Max();
			if (date == null) {
				if (query.Any())
					throw new EndUserException(StockSnapshoot.GetMessageIncreaseDepth(begin));
				return new List<DocSnapshoot>();
			}
			return query.Where(x => x.Date == date.Value).ToList();
		}
	}
}
