/*
 * Builds a daily sales summary per address for a date range. MainSale reruns Build whenever the
 * database reload token, Begin, End or any address's selection changes, and publishes the list
 * into Items. Build fills two temporary tables with per-day line counts and promotional sums. It
 * joins them to per-day check totals in which returns subtract, and Dapper maps the rows to
 * MainSaleLine. Days are grouped in local time, with separate SQL for SQLite and for the
 * convert_tz dialect. MakeTotal puts a summed "ИТОГО" row first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Print;
using Common.Tools;
using Dapper;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels
{
	public class MainSaleLine
	{
		public uint AddressId { get; set; }
		public string AddressName { get; set; }
		public DateTime? Date { get; set; }
		public decimal SupplySum { get; set; }
		public decimal RetailSum { get; set; }
		public decimal DiscountSum { get; set; }
		public decimal Summ => RetailSum - DiscountSum;
		public long LineCount { get; set; }
		public long CheckCount { get; set; }
		public decimal MarketingSum { get; set; }
		/// <summary>
		/// MarketingPercent is a plain fraction, unlike RetailMarkupPercent: with MarketingSum 90
		/// and Summ 900 it gives 0.1. With RetailSum 1000, DiscountSum 100 and SupplySum 600, Summ
		/// is 900, RetailMarkupSum is 300 and RetailMarkupPercent is 50.
		/// </summary>
		public decimal? MarketingPercent => Summ == 0 ? (decimal?)null : MarketingSum/Summ;
		public decimal RetailMarkupSum => Summ - SupplySum;
		public decimal? RetailMarkupPercent => SupplySum == 0 ? (decimal?)null : 100 * RetailMarkupSum / SupplySum;
		public decimal? AverageCheck => CheckCount == 0 ? (decimal?)null : Summ / CheckCount;
		/// <summary>
		/// The cast avoids integer division: 7 lines over 2 checks gives 3.5, not 3.
		/// </summary>
		public decimal? AverageLineCount => CheckCount == 0 ? (decimal?)null : (decimal)LineCount / CheckCount;

		public MainSaleLine()
		{
		}

		/// <summary>
		/// The total row has no date and AddressId 0, and its ratios are recomputed from the summed
		/// values, so averages are weighted by checks rather than averaged per row.
		/// </summary>
		public MainSaleLine(List<MainSaleLine> items)
		{
			AddressName = "ИТОГО";
			SupplySum = items.Sum(x => x.SupplySum);
			RetailSum = items.Sum(x => x.RetailSum);
			DiscountSum = items.Sum(x => x.DiscountSum);
			LineCount = items.Sum(x => x.LineCount);
			CheckCount = items.Sum(x => x.CheckCount);
			MarketingSum = items.Sum(x => x.MarketingSum);
		}

		public static List<MainSaleLine> MakeTotal(List<MainSaleLine> items)
		{
			var total = new MainSaleLine(items);
			var result = new List<MainSaleLine> {total};
			result.AddRange(items);
			return result;
		}
	}

	public class MainSale : SlimScreen, IPrintable
	{
		public MainSale()
		{
			DisplayName = "Основные продажные показатели";
			End.Value = DateTime.Today;
			Begin.Value = DateTime.Today.AddDays(-7);
			Addresses2.Value = new List<Selectable<Address>>();
			// Each new address list subscribes to every item's Changed event, so toggling a
			// checkbox reruns the query; a null list contributes an empty stream.
			DbReloadToken.Merge(Begin.Changed()).Merge(End.Changed())
				.Merge(Addresses2.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()))
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, Build))
				.Subscribe(Items);
		}

		public override Task Load()
		{
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			return null;
		}

		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
		public NotifyValue<List<MainSaleLine>> Items { get; set; } 

		public List<MainSaleLine> Build(NHibernate.IStatelessSession session)
		{
			// The "hh\:mm" format drops the sign, so it is added by hand: an offset of minus three
			// hours becomes "-03:00".
			var localOffset = TimeZoneInfo.Local.BaseUtcOffset.ToString("hh\\:mm");
			if (TimeZoneInfo.Local.BaseUtcOffset < TimeSpan.Zero) {
				localOffset = "-" + localOffset;
			}
			else {
				localOffset = "+" + localOffset;
			}
			// d turns a stored UTC time into a local day, so a check at 22:00 UTC under "+03:00"
			// counts toward the next day. dx converts the grouped local date back to UTC for the
			// returned Date.
			var d = $"date(convert_tz(d.Date, '+00:00', '{localOffset}'))";
			var dx = $"convert_tz(T.Date, '{localOffset}', '+00:00')";
			// SQLite has no convert_tz, so it uses the 'localtime' and 'UTC' modifiers and plain
			// temporary tables keyed by address and date.
			if (NHHelper.IsSqlite(session.Connection)) {
				d = "DATE(d.Date, 'localtime')";
				dx = "datetime(T.Date, 'UTC')";
				session.Connection.Execute(
					@"-- количество позиций
drop table if exists TempLineCount;
create temporary table TempLineCount
(AddressId integer, Date DATE, LineCount integer, primary key (AddressId, Date));

-- сумма маркетинговых товаров по дням и адресам
drop table if exists TempMarketingSum;
create temporary table TempMarketingSum
(AddressId integer, Date DATE, MarketingSum real, primary key (AddressId, Date))");
			}
			else {
				session.Connection.Execute(
					@"-- количество позиций
drop temporary table if exists TempLineCount;
create temporary table TempLineCount
(AddressId int(10) unsigned, Date DATE, LineCount int, index using hash (AddressId, Date))
engine = memory;

-- сумма маркетинговых товаров по дням и адресам
drop temporary table if exists TempMarketingSum;
create temporary table TempMarketingSum
(AddressId int(10) unsigned, Date DATE, MarketingSum decimal(10, 2), index using hash (AddressId, Date))
engine = memory");
			}
			// The line-count table is inner-joined, while marketing sums are left-joined, so days
			// without promotional lines still appear.
			var sql = $@"insert into  TempLineCount
select a.Id as AddressId, {d} as Date, COUNT(l.Id) as LineCount
from checklines l
	join checks d on d.Id = l.DocId
		join addresses a on a.Id = d.AddressId
where a.Available = 1 and d.`Status` = 0 and d.Hidden = 0 and d.Date >= @begin and d.Date < @end
group by a.Id, {d};

insert into TempMarketingSum
select a.Id as AddressId, {d} as Date,
	SUM(
		case when d.CheckType = 0
			then Quantity * IFNULL(l.Price, l.RetailCost)
			else -Quantity * IFNULL(l.Price, l.RetailCost)
		end
	) as MarketingSum
from checklines l
	join checks d on d.Id = l.DocId
		join addresses a on a.Id = d.AddressId
where a.Available = 1 and d.CheckType = 0 and d.`Status` = 0 and d.Hidden = 0 and d.Date >= @begin and d.Date < @end
and PromotionId is not null
group by a.Id, {d};

select T.AddressId, a.Name as AddressName, {dx} as Date,
	T.SupplySum, T.RetailSum, T.DiscountSum, T.CheckCount, lc.LineCount, ms.MarketingSum
from (
		select a.Id as AddressId,
			{d} as Date,
			SUM(
				case when d.CheckType = 0
					then d.SupplySum
					else -d.SupplySum
				end
			) as SupplySum,
			SUM(
				case when d.CheckType = 0
					then d.RetailSum
					else -d.RetailSum
				end
			) as RetailSum,
			SUM(
				case when d.CheckType = 0
					then d.DiscountSum
					else -d.DiscountSum
				end
			) as DiscountSum,
			COUNT(d.Id) as CheckCount
		from checks d
			join addresses a on a.Id = d.AddressId
		where a.Available = 1 and d.`Status` = 0 and d.Hidden = 0 and d.Date >= @begin and d.Date < @end
		group by a.Id, {d}
	) as T
		join addresses a on a.Id = T.AddressId
			join TempLineCount lc on lc.AddressId = T.AddressId and lc.Date = T.Date
		left outer join TempMarketingSum ms on ms.AddressId = T.AddressId and ms.Date = T.Date;";
			var result = session.Connection.Query<MainSaleLine>(
				sql, new { begin = Begin.Value, end = End.Value.AddDays(1) });
			var addresses = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
			// Addresses are filtered in memory, and only when some are deselected; with none
			// selected every row is dropped and only a zero total remains.
			if (addresses.Length != Addresses2.Value.Count) {
				result = result.Where(x => addresses.Contains(x.AddressId));
			}
			var data = result.OrderBy(x => x.Date).ToList();
			return MainSaleLine.MakeTotal(data);
		}
	}
}
