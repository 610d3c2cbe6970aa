/*
 * Builds a per-doctor sales report for a date range and a set of addresses, and lets the user pick
 * a row. The constructor merges the reload token, changes to Begin and End, and selection changes
 * on each address wrapper into one stream. Each event runs Build through RxQuery and pushes the
 * list into Items. Load replaces Addresses2, which resubscribes the stream to the new wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using Dapper;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// One report row per doctor, filled by Dapper from the column aliases in Build.
	/// </summary>
	public class RpDoctorGrpItem
	{
		public Guid DoctorId { get; set; }
		public string DoctorName { get; set; }
		public int ChecksCount {get;set; }
		public decimal RetailSum { get; set; }
		public decimal SupplySum { get; set; }
		public decimal RetailMarkup { get; set; }
	}

	public class RpDoctorGrp : SlimScreen, IPrintable
	{
		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
        public NotifyValue<List<RpDoctorGrpItem>> Items { get; set; }
        public bool Dialog { get; set; }
        public bool DialogCancelled { get; set; }
        public NotifyValue<RpDoctorGrpItem> CurrentItem { get; set; }

        /// <summary>
        /// Defaults to the last seven days ending today, with no addresses, so Build yields an
        /// empty report until Load runs.
        /// </summary>
        public RpDoctorGrp()
		{
			DisplayName = "Отчет по врачам";
			End.Value = DateTime.Today;
			Begin.Value = DateTime.Today.AddDays(-7);
			Addresses2.Value = new List<Selectable<Address>>();

			// A null address list adds no events instead of throwing.
			DbReloadToken.Merge(Begin.Changed())
				.Merge(End.Changed())
				.Merge(Addresses2.AsObservable()
					.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<System.Reactive.EventPattern<System.ComponentModel.PropertyChangedEventArgs>>()))
				.SelectMany(_ => RxQuery<List<RpDoctorGrpItem>>(IsAsyncOperationInProgress, Build, ErrorHanding.None))
				.Subscribe(Items);
		}

        /// <summary>
        /// DialogCancelled starts true, so closing without entering an item reads as a cancel.
        /// </summary>
        public RpDoctorGrp(bool dialog) : this()
        {
            Dialog = dialog;
            DialogCancelled = true;
        }

        public override System.Threading.Tasks.Task Load()
		{
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			return null;
		}

		
		public List<RpDoctorGrpItem> Build(NHibernate.IStatelessSession session)
		{
			var array = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
			// With no selected address the query is skipped.
			if (array.Length == 0)
				return new List<RpDoctorGrpItem>();

            // The inner query totals each check's lines as quantity times supplier cost and price.
            // The outer query keeps checks with Status 0 and Hidden 0 and groups them by doctor,
            // so RetailMarkup is an average of per-check averages. End is moved a day ahead
            // because of the strict less-than: End at midnight on the 10th filters on dates before
            // the 11th, keeping the whole 10th.
            var result = session.Connection.Query<RpDoctorGrpItem>(@"
select
	d.Id as DoctorId,
	d.Name as DoctorName,
	count(d.Id) as ChecksCount,
    sum(L.PriceSUM) as RetailSUM,
    sum(L.SupplierCostSUM) as SupplySUM,
    round(avg(L.RetailMarkup), 2) as RetailMarkup
from Checks c
    join Doctors d on d.Id = c.DoctorId
    inner join (
        select
			CL.DocId,
            sum(CL.SupplierCost * CL.Quantity) as SupplierCostSUM,
            sum(CL.Price * CL.Quantity) as PriceSUM,
            avg(CL.RetailMarkup) as RetailMarkup
            from CheckLines CL, checks CH
			where CH.Id = CL.DocId
			  and CH.Date > @begin
			  and CH.Date < @end
			  and CH.AddressId in @addressIds
            group by DocId
    ) L on c.Id = L.DocId
where c.Date > @begin and c.Date < @end and c.AddressId in @addressIds
	and c.Status = 0
	and c.Hidden = 0
group by c.DoctorId",
                    new
                    {
                        begin = Begin.Value,
                        end = End.Value.AddDays(1),
                        addressIds = array,
                    })
                .ToList();
            return result;
		}
		
		/// <summary>
		/// Ignores the call without a current item. A dialog is marked accepted and closed;
		/// otherwise the checks screen opens for that doctor, date range and a copy of the address
		/// list.
		/// </summary>
		public void EnterItem()
		{
            if (Dialog)
            {
                if (CurrentItem.Value == null)
                    return;

                DialogCancelled = false;
                TryClose();
            }
            else
            {
                if (CurrentItem.Value == null)
                    return;

                Shell.Navigate(new Checks(
                    new DoctorChecksSelector
                    {
                        current = this.CurrentItem,
                        start = Begin.Value,
                        end = End.Value,
                        addresses = Addresses2.Value.ToList()
                    }));
            }
		}
	}
}
