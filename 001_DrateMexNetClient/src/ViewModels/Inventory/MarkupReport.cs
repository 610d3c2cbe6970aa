/*
 * Builds a markup report that sets daily sales from checks against incoming supplier waybills, per
 * address, over a chosen date range. The constructor wires a reactive pipeline in which a reload
 * token, edits to Begin or End, and ticking any address all rerun Build as a query, with the
 * result pushed into Items. Build creates four scratch tables and fills them with daily totals. It
 * then emulates a full outer join with a union of two left joins and finally keeps only the rows
 * for the selected addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Dapper;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class MarkupReport : SlimScreen, IPrintable
	{
		public MarkupReport()
		{
			DisplayName = "Отчет по наценке";
			End.Value = DateTime.Today;
			Begin.Value = DateTime.Today.AddDays(-7);
			// Starting with an empty list keeps Addresses2 non-null before Load, and Build then
			// sees zero of zero selected, which applies no address filter.
			Addresses2.Value = new List<Selectable<Address>>();
			// The inner SelectMany subscribes to every item's Changed each time Addresses2 is
			// replaced, so the list assigned in Load gets its own checkbox events; a null list
			// contributes none.
			DbReloadToken
				.Merge(Begin.Changed())
				.Merge(End.Changed())
				.Merge(Addresses2.SelectMany(x => x != null
					? x.Select(p => p.Changed()).Merge()
					: Observable.Empty<System.Reactive.EventPattern<System.ComponentModel.PropertyChangedEventArgs>>()))
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, Build, ErrorHanding.None))
				.Subscribe(Items);
		}

		public override Task Load()
		{
			// Assigning a new list here fires the per-item subscription set up in the constructor.
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			return null;
		}

		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }

		public NotifyValue<List<MarkupReportLine>> Items { get; set; }

		public List<MarkupReportLine> Build(NHibernate.IStatelessSession session)
		{
			// The two branches differ only in DDL: SQLite gets a composite primary key on
			// (AddressId, Date), while the other branch uses memory-engine tables with a hash
			// index on the same pair.
			if (NHHelper.IsSqlite(session.Connection))
			{
				session.Connection.Execute(@"
drop table if exists TempMarkupOut;
create temporary table TempMarkupOut
(
	AddressId integer,
	Date DATE,
	SupplySumOut real,
	SummOut real,
	DocCountOut integer,
	primary key (AddressId, Date)
);

drop table if exists TempMarkupOut2;
create temporary table TempMarkupOut2
(
	AddressId integer,
	Date DATE,
	SupplySumOut real,
	SummOut real,
	DocCountOut integer,
	primary key (AddressId, Date)
);

drop table if exists TempMarkupIn;
create temporary table TempMarkupIn
(
	AddressId integer,
	Date DATE,
	SupplySumIn real,
	SummIn real,
	DocCountIn integer,
	primary key (AddressId, Date)
);

drop table if exists TempMarkupIn2;
create temporary table TempMarkupIn2
(
	AddressId integer,
	Date DATE,
	SupplySumIn real,
	SummIn real,
	DocCountIn integer,
	primary key (AddressId, Date)
);");
			}
			else
			{
				session.Connection.Execute(@"
drop temporary table if exists TempMarkupOut;
create temporary table TempMarkupOut
(AddressId int(10) unsigned, Date DATE,
	SupplySumOut decimal(10, 2),
	SummOut decimal(10, 2),
	DocCountOut int,
	index using hash (AddressId, Date))
engine = memory;

drop temporary table if exists TempMarkupOut2;
create temporary table TempMarkupOut2
(AddressId int(10) unsigned, Date DATE,
	SupplySumOut decimal(10, 2),
	SummOut decimal(10, 2),
	DocCountOut int,
	index using hash (AddressId, Date))
engine = memory;

drop temporary table if exists TempMarkupIn;
create temporary table TempMarkupIn
(AddressId int(10) unsigned, Date DATE,
	SupplySumIn decimal(10, 2),
	SummIn decimal(10, 2),
	DocCountIn int,
	index using hash (AddressId, Date))
engine = memory;

drop temporary table if exists TempMarkupIn2;
create temporary table TempMarkupIn2
(AddressId int(10) unsigned, Date DATE,
	SupplySumIn decimal(10, 2),
	SummIn decimal(10, 2),
	DocCountIn int,
	index using hash (AddressId, Date))
engine = memory;");
			}

			// CheckType 0 adds and any other type subtracts, so a check of 100 and a return of 30
			// on one day give SummOut 70, while DocCountOut still counts 2. Incoming totals take
			// only waybills with DocType 1. The union keeps every sales day with its receipts if
			// any, then adds the receipt days that have no sales, picked by o.Date is null.
			var sql = @"-- исходящие
insert into TempMarkupOut
select o.AddressId, DATE(o.Date) as Date,
SUM(case when o.CheckType = 0 then o.SupplySum else -o.SupplySum end) as SupplySumOut,
SUM(case when o.CheckType = 0 then o.RetailSum - o.DiscountSum else -(o.RetailSum - o.DiscountSum) end) as SummOut,
COUNT(o.Id) as DocCountOut
from checks o
where o.`Status` = 0 and o.Hidden = 0 and o.Date >= @begin and o.Date < @end
group by o.AddressId, DATE(o.Date);

-- копия, т.к. нельзя открыть временную таблицу дважды в union all

insert into TempMarkupOut2
select * from TempMarkupOut;

-- входящие
insert into TempMarkupIn
select i.AddressId, DATE(i.DocumentDate) as Date, SUM(i.Sum) as SupplySumIn,
SUM(i.RetailSum) as SummIn, COUNT(i.Id) as DocCountIn
from waybills i
where i.DocType = 1 and i.`Status` = 0 and i.DocumentDate >= @begin and i.DocumentDate < @end
group by i.AddressId, DATE(i.DocumentDate);

-- копия, т.к. нельзя открыть временную таблицу дважды в union all
insert into TempMarkupIn2
select * from TempMarkupIn;

-- full join
select a.Name as AddressName, T.AddressId, T.Date, T.SupplySumOut, T.SummOut, T.DocCountOut, T.SupplySumIn, T.SummIn, T.DocCountIn
from
	(select o.Date, o.AddressId, o.SupplySumOut, o.SummOut, o.DocCountOut, i.SupplySumIn, i.SummIn, i.DocCountIn
	from TempMarkupOut o
	left join TempMarkupIn i on i.AddressId = o.AddressId and i.Date = o.Date
	union all
	select i.Date, i.AddressId, null as SupplySumOut, null as SummOut, null as DocCountOut, i.SupplySumIn, i.SummIn, i.DocCountIn
	from TempMarkupIn2 i
	left join TempMarkupOut2 o on i.AddressId = o.AddressId and i.Date = o.Date
	where o.Date is null) as T
inner join addresses a on a.Id = T.AddressId
where a.Available = 1
order by a.Name, T.Date;";

			// End is inclusive: with End on the 7th, the bound becomes Date < the 8th at midnight,
			// so a check at 23:59 on the 7th is kept.
			var data = session.Connection.Query<MarkupReportLine>(sql,
				new {
					begin = Begin.Value,
					end = End.Value.AddDays(1)
				});

			// Address filtering is done in memory after the query. With every address ticked no
			// filter is applied, and with none ticked the array is empty and every row is dropped.
			var addresses = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
			if (addresses.Length != Addresses2.Value.Count)
				data = data.Where(x => addresses.Contains(x.AddressId));

			return MarkupReportLine.MakeTotal(data.ToList());
		}
	}
}
