/*
 * Report of bonus card usage over a date range for the selected addresses. Any change to the dates
 * or the address filter, and any database reload signal, is throttled and then runs LoadItems
 * through RxQuery, whose result feeds Items. LoadItems runs one native SQL query that aggregates
 * checks per card and maps the rows back to BonusCard entities with their discount type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using Common.Tools;
using Dapper;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class BonusCardReport : SlimScreen, IPrintable
	{
		public BonusCardReport()
		{
			AddressSelector = new AddressesFilterSaveState(this);
			End.Value = SystemTime2.Today();
			// Defaults to the last seven days, up to and including today.
			Begin.Value = SystemTime2.Today().AddDays(-7);
			DisplayName = "Отчет по бонусным картам";
		}

		public NotifyValue<List<BonusCard>> Items { get; set; }

		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }

		public AddressesFilterSaveState AddressSelector { get; }

		public override Task Load()
		{
			AddressSelector.SetSource(Addresses);
			return base.Load();
		}

		protected override void OnInitialize()
		{
			base.OnInitialize();
			DbReloadToken
				.Merge(Begin.Changed())
				.Merge(End.Changed())
				.Merge(AddressSelector.GetChanges())
				.Throttle(Consts.TextInputLoadTimeout, UiScheduler)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadItems, ErrorHanding.None))
				.Subscribe(Items);
		}

		public List<BonusCard> LoadItems(IStatelessSession s)
		{
			// A null filter adds no address condition, while an empty selection becomes a single
			// id 0, giving "in (0)".
			var addresses = AddressSelector.GetFilter();
			var address = "";
			if (addresses != null) {
				var ids = addresses.Any()
					? addresses.Select(y => y.Id).ToArray()
					: new uint[1];
				address = $" and c.addressId in ({ids.Implode(x => x)}) ";
			}

			// For each card, sums the accrued bonus amounts (detail operation 0), the check
			// payments including card payments, and the bonus spent. Only checks with status 0 in
			// the period count. The outer join reattaches the discount type that AddJoin maps.
			var items = s.CreateSQLQuery(@"
select {bc.*}, {dt.*}
from (
select bc.Id
, bc.discount_type_id
, bc.barcode
, bc.Person
, sum(bcd.Amount) amount_all
, sum(c.Payment + c.PaymentByCard) sum
, sum(c.bonus_amount_in_currency) spent_all
, bc.amount
, bc.issue_date
, MIN(bcd.valid_date) valid_date
, bc.address_id
, bc.note
, bc.phone
, bc.email
, bc.last_accured
, bc.subscribed
, bc.is_new
, bc.hidden
, bc.Version
	from Checks c
	join bonus_cards bc on c.bonus_card_id = bc.id
	join DiscountTypes dt on bc.discount_type_id = dt.Id
	left join bonus_card_details bcd on bcd.check_id = c.id and bcd.bonus_card_id = bc.id and bcd.operation = 0
	where
		c.Date >= :FromDate and c.Date < :ToDate
	and c.Status = 0
	" + address + @"
GROUP BY bc.Id
, bc.discount_type_id
, bc.barcode
, bc.Person
, bc.amount
, bc.issue_date
, bc.address_id
, bc.note
, bc.phone
, bc.email
, bc.subscribed
, bc.is_new
, bc.hidden
, bc.Version) bc
    join DiscountTypes dt On bc.discount_type_id = dt.id
ORDER BY bc.barcode")
				.AddEntity("bc", typeof(BonusCard))
				.AddJoin("dt", "bc.DiscountType")
				.SetParameter("FromDate", Begin.Value)
				.SetParameter("ToDate", End.Value.AddDays(1))
				.List<BonusCard>();
			return items.ToList();
		}
	}
}
