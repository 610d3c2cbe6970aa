/*
 * Builds a monthly journal of one drug's stock for the chosen addresses and prints it. The user
 * picks a period, the addresses, and a catalog item found by a throttled name search. OK validates
 * those choices, runs LoadData through RxQuery and, once it yields, opens a print preview through
 * Print and PrintRegistry. LoadData first checks stock, movements and snapshots to decide whether
 * anything can be reported. It then queries dated movements plus opening-balance rows and folds
 * them into one PKUJournalLine per month, carrying a running balance. Lines is the state that
 * loading fills and printing reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Parts;
using Dapper;
using DynamicData;
using NHibernate.Linq;
using ReactiveUI;
using System.Windows;
using NHibernate;

using Common.Tools;
using Caliburn.Micro;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class PKUJournalReport : SlimScreen, ICancelable
    {
        public PKUJournalReport()
        {
            DisplayName = "Журнал учета ПКУ";
            WasCancelled = true;
            AddressSelector = new AddressSelector(this, "Все адреса");

            // The default period is the whole previous calendar month: in month 5, Begin is day 1
            // of month 4 and End is the last day of month 4, one day before the first of month 5.
            var now = SystemTime2.Now();
            Begin.Value = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
            End.Value = new DateTime(now.Year, now.Month, 1).AddDays(-1);

            Lines = new List<PKUJournalLine>();

            // Each pause in typing runs a search. If the term equals the selected catalog's
            // FullName, the term came from picking an item, so the current list is kept instead of
            // querying again. The subscription ends with CloseCancellation.
            CatalogTerm
                .Throttle(Consts.TextInputLoadTimeout, UiScheduler)
                .SelectMany(t => RxQuery(s => CurrentCatalog.Value != null && CurrentCatalog.Value.FullName == t ? this.Catalogs.Value : PKUSearch(s, t)))
                .Subscribe(Catalogs, CloseCancellation.Token);
        }

        /// <summary>
        /// Starts true and is set to false only after OK passes every check, so closing the window
        /// any other way reads as cancelled.
        /// </summary>
        public bool WasCancelled { get; private set; }

        public NotifyValue<DateTime> Begin { get; set; }

        public NotifyValue<DateTime> End { get; set; }

        public AddressSelector AddressSelector { get; set; }

        public NotifyValue<List<Catalog>> Catalogs { get; set; }

        public NotifyValue<Catalog> CurrentCatalog { get; set; }

        public NotifyValue<string> CatalogTerm { get; set; }

        public NotifyValue<string> ProductName { get; set; }

        public List<PKUJournalLine> Lines { get; set; }

        public override Task Load()
        {
            // The address list is prepared here, and OnDeactivate releases it before the base
            // deactivation runs.
            AddressSelector.Init();
            return null;
        }

        protected override void OnDeactivate(bool close)
        {
            AddressSelector.OnDeactivate();
            base.OnDeactivate(close);
        }

        /// <summary>
        /// The checks run in order and stop at the first failure with a warning: at least one
        /// address, a selected catalog item, an item flagged IsPKU, and a period that is not
        /// reversed. Only then is loading started; printing follows when the load result arrives.
        /// </summary>
        public void OK()
        {
            if (!AddressSelector.GetActiveFilter().Any())
            {
                Manager.Warning("Не выбрано ни одного адреса");
                return;
            }

            if (!CurrentCatalog.HasValue)
            {
                Manager.Warning("Не выбран препарат ПКУ");
                return;
            }

            if (!CurrentCatalog.Value.IsPKU)
            {
                Manager.Warning("Выбранный препарат '" + CurrentCatalog.Value.FullName + "' не относится к ПКУ");
                return;
            }

            // Months are compared as Month + Year*12, so days are ignored. An End earlier in the
            // same month as Begin still passes, while End in month 1 of year Y+1 against Begin in
            // month 12 of year Y gives 12Y+13 > 12Y+12 and passes.
            if (End.Value.Month + End.Value.Year * 12 < Begin.Value.Month + Begin.Value.Year * 12)
            {
                Manager.Warning("Дата окончания периода раньше даты начала");
                return;
            }

            WasCancelled = false;

            RxQuery(IsAsyncOperationInProgress, LoadData, ErrorHanding.None)
                .Subscribe(s => Print());
        }

        /// <summary>
        /// Produces the journal rows and also stores them in Lines for PrintRegistry.
        /// </summary>
        public List<PKUJournalLine> LoadData(IStatelessSession session)
        {
            var addresses = AddressSelector.GetActiveFilter()
                .Select(y => y.Id)
                .ToArray();

            var actionQuery = @"
SELECT sa.ActionDate, sa.TypeChange, sa.Quantity, sa.DisplayDoc, sa.NumberDoc, sa.DateDoc, s.Id as StockId
FROM stockactions sa
LEFT JOIN stocks s on sa.StockId = s.Id
WHERE sa.ActionDate < @end
AND s.CatalogGuidId = @catalogId
AND s.AddressId IN @addresses";

            var begin = Begin.Value;
            var end = End.Value;
            // MinValue stands for "no snapshot", so the snapshootDate <= begin test below holds
            // when none exists.
            var snapshootDate = DateTime.MinValue;
            var confirmedAtAddresses = StockSnapshoot.GetSnapshoot(session);
            var snapshootSelectCondition = "";

            // The history-start date is LastUpdate minus MaxHistoryDepthInMonths months, passed
            // through NextDayOfWeek(Monday). When that date is on or after the snapshot date, or
            // the snapshot is no later than Begin, earlier movements are summed only from the
            // snapshot date on. A null LastUpdate leaves the condition empty.
            if (confirmedAtAddresses != null)
            {
                snapshootDate = confirmedAtAddresses.Date;
                var historyStart = LocalSettings.Value.LastUpdate
                    ?.AddMonths(-1 * LocalSettings.Value.MaxHistoryDepthInMonths)
                    .NextDayOfWeek(DayOfWeek.Monday);
                if (historyStart.HasValue &&
                    (historyStart >= confirmedAtAddresses.Date || confirmedAtAddresses.Date <= begin))
                {
                    snapshootSelectCondition = "AND sa.ActionDate >= @snapshootDate";
                }
            }

            // Adding a day to end makes ActionDate < end+1 cover the whole last day of the period.
            var actionsqueryData = new
            {
                end = end.AddDays(1),
                addresses = addresses,
                catalogId = CurrentCatalog?.Value.GuidId
            };

            var actions = session.Connection.Query<QueryData>(actionQuery, actionsqueryData).ToList();
            // TypeChange 2 rows are skipped. The first flag is whether movements after Begin sum
            // to a positive quantity; the second is the same over all movements up to End.
            var inPeriodActions = actions.Where(i => i.TypeChange != 2 && i.ActionDate > begin).Sum(i => i.Quantity) > 0;
            var preiodActions = actions.Where(i => i.TypeChange != 2).Sum(i => i.Quantity) > 0;

            var stocksQuery = @"
SELECT quantity + reserved_quantity as Quantity
FROM stocks
WHERE CatalogGuidId = @catalogId
AND AddressId IN @addresses";

            var stockData = new
            {
                addresses = addresses,
                catalogId = CurrentCatalog?.Value.GuidId
            };

            var stocks = session.Connection.Query<Stock>(stocksQuery, stockData).ToList();

            //Запрос спанпшотов
            var snapshootsQuery = @"
SELECT ss.id AS Id, ss.quantity AS Quantity
FROM stock_snapshoots  ss 
LEFT JOIN stocks s ON ss.stock_id = s.Id 
WHERE s.AddressId IN @addresses
AND s.CatalogGuidId = @catalogId";

            var confirmationData = session.Connection.Query<StockSnapshoot>(snapshootsQuery, stockData).ToList();

            //Проверка наличия данных о препарате
            if (!stocks.Any(x => x.Quantity > 0m) && !inPeriodActions ||
                stocks.Any(x => x.Quantity > 0m) && !preiodActions &&
                !confirmationData.Any() && snapshootDate <= begin)
            {
                IsAsyncOperationInProgress.Level--;
                var messageNoPKU = "Наличие и движение данного препарата отсутствует в указанном периоде.";
                // The warning and the EndUserException are raised on the UI dispatcher thread;
                // Dispatcher.Invoke passes the exception back to this call.
                System.Windows.Application.Current?.Dispatcher?.Invoke(new Action(() =>
                {
                    Manager.Warning(messageNoPKU);
                    throw new EndUserException(messageNoPKU);
                }));  
            }
            //Предупреждение об отсутствии данных
            if (confirmationData.Any() && snapshootDate > begin)
            {
                IsAsyncOperationInProgress.Level--;
                var message = StockSnapshoot.GetMessageIncreaseDepth(begin);
                System.Windows.Application.Current?.Dispatcher?.Invoke(new Action(() =>
                {
                    Manager.Warning(message);
                    throw new EndUserException(message);
                }));
                
            }

            // Three parts are joined. First come the dated movements inside the period, excluding
            // the 'Переоценка' document. Second is the net balance before Begin, with TypeChange 0
            // counted positive and the rest negative; {0} can restrict it to rows since the
            // snapshot. Third is the summed snapshot quantity. The last two come back as
            // TypeChange 2 with null dates.
            var query = string.Format(@"
SELECT sa.ActionDate, sa.TypeChange, sa.Quantity, sa.DisplayDoc, sa.NumberDoc, sa.DateDoc
FROM stockactions sa
LEFT JOIN stocks s on sa.StockId = s.Id
WHERE 1 = 1
AND sa.ActionDate BETWEEN @begin AND @end
AND s.CatalogGuidId = @catalogId
AND s.AddressId IN @addresses
AND DisplayDoc <> 'Переоценка'

UNION ALL

SELECT NULL ActionDate, 2 TypeChange, sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end) as Quantity, NULL Document, NULL NumberDoc, NULL DateDoc
FROM stockactions sa
LEFT JOIN stocks s on sa.StockId = s.Id
WHERE sa.ActionDate < @begin
AND s.CatalogGuidId = @catalogId
AND s.AddressId IN @addresses
AND DisplayDoc <> 'Переоценка'
{0}

UNION ALL

SELECT NULL ActionDate, 2 TypeChange, sum(ss.Quantity) as Quantity, NULL Document, NULL NumberDoc, NULL DateDoc
FROM stock_snapshoots ss
JOIN stocks s on s.id = ss.stock_id
WHERE s.CatalogGuidId = @catalogId
AND s.AddressId IN @addresses

ORDER BY ActionDate", snapshootSelectCondition);

            var queryData = new Dictionary<string, object>
            {
                { "begin", begin },
                { "end", end.AddDays(1) },
                { "addresses", addresses },
                { "catalogId", CurrentCatalog?.Value.GuidId }
            };

            // The parameter exists exactly when the snapshot condition may have been put into the
            // query.
            if (confirmedAtAddresses != null) {
                queryData.Add("snapshootDate", confirmedAtAddresses.Date);
            }

            var data = session.Connection.Query<QueryData>(query, queryData).ToList();

            Lines = new List<PKUJournalLine>();
            var now = new DateTime(begin.Year, begin.Month, 1);

            // Counts both end months inclusively. For Begin in month 11 of year Y and End in month
            // 2 of year Y+1: (2+12Y+12) - (11+12Y) + 1 = 4 lines.
            var monthsCount = (end.Month + end.Year * 12) - (begin.Month + begin.Year * 12) + 1;

            for (var i = 0; i < monthsCount; i++)
                Lines.Add(new PKUJournalLine { Period = now.AddMonths(i) });

            foreach (var line in data)
            {
                var dateDoc = line.DateDoc;
                // The month comes from the document date (DateDoc), not from ActionDate.
                var monthIndex = (dateDoc.Month + dateDoc.Year * 12) - (now.Month + now.Year * 12);

                // A dated row from before the first month would index Lines below zero, so it is
                // posted to the first month instead.
                if (line.TypeChange != 2 && monthIndex < 0)
                    monthIndex = 0;

                // TypeChange 0 is a receipt: it adds to AddQuantity and the closing balance and
                // records its document. TypeChange 1 is an expense booked on its day of the month.
                // TypeChange 2 rows are opening balances and always go into the first month.
                switch (line.TypeChange)
                {
                    case 0:
                        Lines[monthIndex].AddQuantity += line.Quantity;
                        Lines[monthIndex].AfterQuantity += line.Quantity;
                        Lines[monthIndex].Document += (line.NumberDoc + " от " + dateDoc.ToShortDateString()) + "\n";
                        break;
                    case 1:
                        Lines[monthIndex].DaysQuantity[dateDoc.Day - 1] += line.Quantity;
                        Lines[monthIndex].AfterQuantity -= line.Quantity;
                        break;
                    case 2:
                        Lines[0].BeforeQuantity += line.Quantity;
                        break;
                }
            }

            // The closing balance becomes the month's net movement plus its opening balance, and
            // that carries into the next month's opening. Example: opening 10, receipts 5,
            // expenses 3 gives 5-3+10 = 12, and the next month opens at 12.
            for (int i = 0; i < monthsCount; i++)
            {
                Lines[i].AfterQuantity += Lines[i].BeforeQuantity;

                if (i + 1 < monthsCount)
                    Lines[i + 1].BeforeQuantity = Lines[i].AfterQuantity;
            }

            return Lines;
        }

        public IEnumerable<IResult> PrintRegistry()
        {

            var selectedAddresses = AddressSelector.GetActiveFilter()
                            .Select(y => y.Id)
                            .ToArray();

            // Only waybill templates belonging to one of the selected addresses are handed to the
            // document.
            var templates = Settings.Value.Waybills
                .Where(x => selectedAddresses.Contains(x.BelongsToAddress.Id))
                .ToList();

            var document = new PKUJournalDocument(templates, CurrentCatalog.Value, Lines, Begin.Value, End.Value);
            yield return new DialogResult(new PrintPreviewViewModel(
                new PrintResult("Журнал ПКУ", document)), true, false);
        }

        public override PrintResult Print()
        {
            // PrintRegistry is a coroutine, so this starts it and the preview dialog opens from
            // its yielded DialogResult.
            Coroutine.BeginExecute(PrintRegistry().GetEnumerator());
            return null;
        }

        public List<Catalog> PKUSearch(IStatelessSession session, string term)
        {
            // Spaces become % so that, in the LIKE produced by Contains, words may be separated by
            // other text. A null term becomes a bare %.
            term = term?.Replace(" ", "%") ?? "%";

            // Keeps visible, non-custom items with at least one of the four flags, caps the result
            // at 1000 rows and then orders it with SortByScore against the term.
            var result = session.Query<Catalog>()
                .Where(x => !x.Hidden)
                .Where(x => !x.Custom)
                .Where(x => x.Narcotic || x.Toxic || x.Combined || x.Other)
                .Where(x => x.FullName.Contains(term))
                .Take(1000)
                .ToList(); 

            return Catalog.SortByScore(result, x => x.FullName, term);
        }

        public class PKUJournalLine
        {
            public DateTime Period { get; set; }

            public double BeforeQuantity { get; set; }

            /// <summary>
            /// One slot per day of the month: day d is stored at index d-1.
            /// </summary>
            public double[] DaysQuantity { get; set; } = new double[31];

            public string Document { get; set; }

            public DateTime DocumentDate { get; set; }

            public double AddQuantity { get; set; }

            public double SubQuantity { get; set; }

            public double AfterQuantity { get; set; }
        }

        /// <summary>
        /// Rows mapped by Dapper from the queries' column names; StockId is filled only by the
        /// first movement query.
        /// </summary>
        private class QueryData
        {
            public DateTime ActionDate { get; set; }

            public int TypeChange { get; set; }

            public double Quantity { get; set; }

            public string Document { get; set; }

            public string NumberDoc { get; set; }

            public DateTime DateDoc { get; set; }

            public Guid StockId { get; set; }
        }
    }
}
