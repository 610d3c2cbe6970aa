/*
 * Builds proposed minimum-stock rows from sales checks over a date range and lets the user choose
 * which rows to keep. The constructor wires changes to the period, to the ABC option and to the
 * MinimumResidue data into a throttled reload. That reload calls LoadItems, which computes
 * per-address quantities in SQL and can assign ABC groups in memory. OK() requires at least one
 * selected row, and Convert turns the rows into MinimumResidue entities.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using Caliburn.Micro;
using Dapper;
using NHibernate;
using Common.Tools;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
    /// <summary>
    /// One proposed row as Dapper maps it from the query's columns by name. Selected starts true,
    /// so every loaded row is included until the user unticks it.
    /// </summary>
    public class MinimumResidueSource : BaseNotify
    {
        private bool _selected = true;

        /// <summary>
        /// Raises a change notification through OnPropertyChanged so bound check boxes stay in
        /// step.
        /// </summary>
        public virtual bool Selected { get => _selected; set => this.OnPropertyChanged(ref _selected, value, nameof(Selected)); }
        public uint ThresholdQuantity { get; set; }
        public uint OrderQuantity { get; set; }
        public bool MandatoryList { get; set; }
        public uint AddressId { get; set; }
        public string AddressName { get; set; } = "";
        public Guid ProductId { get; set; }
        public string ProductName { get; set; } = "";
        public Guid CatalogId { get; set; }
        public uint? ProducerId { get; set; }
        public string ProducerName { get; set; }
        public string ABCGroup { get; set; }
        public decimal Amount { get; set; }
    }

    public class FillMinimumResidues : SlimScreen, ICancelable
    {
        public FillMinimumResidues(uint[] addressIds)
        {
            _addressIds = addressIds;
            DisplayName = "Заполнение справочника неснижаемых остатков на основании продаж";
            WasCancelled = true;

            var today = SystemTime2.Today();
            // The default period runs from the first day of the month three months before the
            // current one up to yesterday. For example, on the 15th of a month it starts on the
            // 1st of the month three months earlier.
            Begin.Value = new DateTime(today.Year, today.Month, 1).AddMonths(-3);
            End.Value = today.AddDays(-1);

            TrackDb(typeof(MinimumResidue), null);

            // Any of these sources firing starts a reload only after they have been quiet for
            // Consts.TextInputLoadTimeout, so a quick series of date edits produces one query.
            // Each result is pushed into Items until CloseCancellation is cancelled.
            Observable.Merge<object>(DbReloadToken, Begin.Changed(), End.Changed(), CalculateAbcGroup.Changed())
                .Throttle(Consts.TextInputLoadTimeout, UiScheduler)
                .SelectMany(_ => Observable.FromAsync(ReloadItems, UiScheduler))
                .Subscribe(Items, CloseCancellation.Token);
        }

        public NotifyValue<IList<MinimumResidueSource>> Items { get; } = new NotifyValue<IList<MinimumResidueSource>>();
        public NotifyValue<MinimumResidueSource> CurrentItem { get; } = new NotifyValue<MinimumResidueSource>();
        public NotifyValue<bool> CalculateAbcGroup { get; } = new NotifyValue<bool>();
        private uint[] _addressIds { get; }
        public bool WasCancelled { get; private set; }
        public NotifyValue<DateTime> Begin { get; set; }
        public NotifyValue<DateTime> End { get; set; }

        public async Task<IList<MinimumResidueSource>> ReloadItems()
        {
            // These day counts become the numerators of the per-address coefficients in LoadItems.
            var thresholdKoeff = Settings.Value.ADRThresholdQuantityDays;
            var orderKoeff = Settings.Value.ADROrderQuantityDays;
            // The UI lock is held until the method returns, which includes the awaited query.
            using var _ = TryLockUI2();
            // One day is added to End so that checks made during the End day fall inside the SQL
            // BETWEEN range.
            var result = await Query(s => LoadItems(
                s, _addressIds, Begin.Value, End.Value.AddDays(1), thresholdKoeff, orderKoeff,
                calculateAbcGroup: CalculateAbcGroup.Value));
            // An empty result still replaces Items; the warning only informs the user.
            if (!result.Any())
                Manager.Warning("Нет позиций для заказа!");

            return result;
        }

        public static List<MinimumResidueSource> LoadItems(
            IStatelessSession s, uint[] addressIds, DateTime begin, DateTime end,
            uint thresholdKoeff = 1, uint orderKoeff = 1, bool isNoSalesGreaterEnd = false,
            bool calculateAbcGroup = false)
        {
            // An empty address list is replaced by a single 0, so the IN list that Dapper expands
            // always has one element.
            addressIds = addressIds.Length == 0 ? new uint[] { 0 } : addressIds;
            // Forces the order quantity coefficient to be at least the threshold coefficient. For
            // example, threshold 10 and order 7 become 10 and 10.
            if (thresholdKoeff > orderKoeff)
                orderKoeff = thresholdKoeff;

            // When set, this is appended to the HAVING clause below.
            var ignoreSalesGreaterEnd = isNoSalesGreaterEnd ? " AND  MAX(c.date) <= @end" : "";

            // When set, this is appended to the WHERE clause and drops products that already have
            // a MinimumResidues row for the same address with Hidden = 0.
            var whereMinimumResidues = isNoSalesGreaterEnd
                ? " AND cl.ProductGuidId not in (SELECT mr.ProductId FROM MinimumResidues mr WHERE mr.AddressId = c.AddressId AND mr.Hidden = 0)"
                : "";
            // First, the query divides each coefficient by the number of distinct days with
            // status-0 checks for each address. For example, 14 over 28 trading days gives 0.5. It
            // then multiplies each product's net sold units (quantity / Multiplicity, with
            // CheckType 1 counted negative) by that factor, adds 0.4 and rounds. Net sales of 10.4
            // units give 5.2, then 5.6, then 6, so most fractions round up. Internet orders are
            // excluded, and only rows whose rounded net units are above zero remain.
            var sql = @"
drop table if exists tmpWorkDays;
create table tmpWorkDays (
	AddressId INT(10),
	thresholdQuantityKoeff decimal(15,5),
	orderQuantityKoeff decimal(15,5)
);

INSERT INTO tmpWorkDays
SELECT c.AddressId
	, CAST((0.0 + @thresholdKoeff) / COUNT(DISTINCT DATE(c.date)) as decimal(15,5))  as thresholdQuantityKoeff
	, CAST((0.0 + @orderKoeff) / COUNT(DISTINCT DATE(c.date)) as decimal(15,5)) as orderQuantityKoeff
FROM checks c
WHERE c.date between @begin and @end
	and c.Status = 0
GROUP BY c.AddressId;

select s.*, a.name as address_name, p.name as product_name, pr.name as producer_name
from (
	select cl.ProductGuidId as ProductId
		, cl.CatalogGuidId as CatalogId
		, cl.ProducerId
		, c.AddressId
		, ROUND(0.4 + sum(0.0 + cl.quantity / cl.Multiplicity * CASE WHEN c.CheckType = 1 THEN -1 ELSE 1 END) * wd.orderQuantityKoeff, 0) as OrderQuantity
		, ROUND(0.4 + sum(0.0 + cl.quantity / cl.Multiplicity * CASE WHEN c.CheckType = 1 THEN -1 ELSE 1 END) * wd.thresholdQuantityKoeff, 0) as ThresholdQuantity
		, ct.MandatoryList
		, SUM(CASE WHEN c.CheckType = 0 THEN cl.Price * cl.Quantity ELSE -cl.Price * cl.Quantity END) as amount
	FROM checklines cl
		JOIN checks c ON c.Id = cl.DocId AND c.is_internet_order = 0 AND c.internet_order_sum = 0
		JOIN catalogs ct ON ct.GuidId = cl.CatalogGuidId
		JOIN tmpWorkDays wd ON wd.AddressId = c.AddressId
	WHERE c.date between @begin and @end
		AND c.AddressId in @addressIds
		and c.Status = 0
	" + whereMinimumResidues + @"
	GROUP BY cl.ProductGuidId, cl.CatalogGuidId, cl.ProducerId,c.AddressId,  wd.thresholdQuantityKoeff
		, wd.orderQuantityKoeff, ct.MandatoryList
	HAVING ROUND(0.4 + sum(0.0 + cl.quantity / cl.Multiplicity * CASE WHEN c.CheckType = 1 THEN -1 ELSE 1 END), 0) > 0
	" + ignoreSalesGreaterEnd + @"
) s
join addresses a ON a.Id = s.AddressId
join products p ON p.GuidId = s.ProductId
join producers pr ON pr.Id = s.ProducerId";

            // Dapper binds the anonymous object's members to the @-parameters of the same names
            // and expands addressIds into an IN list.
            var items = s.Connection.Query<MinimumResidueSource>(sql, new { begin, end, orderKoeff, thresholdKoeff, addressIds }).ToList();

            if (calculateAbcGroup)
            {
                // Holds, for each address, the running sum of Amount over rows already classified.
                var dict = new Dictionary<uint, decimal>();

                var totalByAddress = items.GroupBy(x => x.AddressId).ToDictionary(x => x.Key, x => x.Sum(y => y.Amount));

                // Rows are visited from the largest Amount down. Each row is graded by the share
                // of its address's total taken by larger rows before it, so the top row of each
                // address is always A.
                foreach (var item in items.OrderByDescending(x => x.Amount))
                {
                    var totalAmount = totalByAddress[item.AddressId];
                    var currentAmount = 0M;
                    dict.TryGetValue(item.AddressId, out currentAmount);

                    // Rows of an address whose net total is zero or negative keep a null ABCGroup.
                    if (totalAmount <= 0)
                        continue;

                    // For example, with an address total of 1000, a row reached after 30 has been
                    // counted (3%) is A, after 150 (15%) it is B, and after 600 it is C.
                    if ((currentAmount / totalAmount) * 100 < 5M)
                        item.ABCGroup = "A";
                    else
                    if ((currentAmount / totalAmount) * 100 < 20M)
                        item.ABCGroup = "B";
                    else
                        item.ABCGroup = "C";

                    currentAmount += item.Amount;
                    dict[item.AddressId] = currentAmount;
                }
            }

            // Results are returned ordered by ProductName, whatever order the ABC pass used.
            return items.OrderBy(x => x.ProductName).ToList();
        }

        public void OK()
        {
            // The dialog stays open until at least one row is ticked.
            var selectedAny = Items.Value.Any(x => x.Selected);
            if (!selectedAny)
            {
                Manager.Error("Не выбрана ни одна строка!");
                return;
            }
            WasCancelled = false;
            TryClose();
        }

        /// <summary>
        /// Maps lazily, so every enumeration builds new entities. Every given row is converted,
        /// whether or not it is Selected. Address, Product and Producer are new objects that carry
        /// only their ids.
        /// </summary>
        public static IEnumerable<MinimumResidue> Convert(IEnumerable<MinimumResidueSource> enumerable)
        {
            return enumerable.Select(x => {
                var residue = new MinimumResidue(new Address { Id = x.AddressId })
                {
                    Product = new Product {
                        GuidId = x.ProductId
                    },
                    CatalogId = x.CatalogId,
                    MandatoryList = x.MandatoryList,
                    ThresholdQuantity = x.ThresholdQuantity,
                    OrderQuantity = x.OrderQuantity,
                    ABCGroup = x.ABCGroup
                };
                // Producer is left unset when the source row has no producer id.
                if (x.ProducerId != null)
                    residue.Producer = new Producer() {Id = x.ProducerId.Value};
                return residue;
            });
        }
    }
}
