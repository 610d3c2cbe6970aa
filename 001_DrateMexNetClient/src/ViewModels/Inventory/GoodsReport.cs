/*
 * Builds a stock movement ("goods") report for a date range and a set of selected addresses, and
 * shows, prints or exports it to Excel. Generate runs LoadData through a stateless session.
 * LoadData sends one large UNION query built by string.Format, totals its rows in C#, and sorts
 * everything by Sort1, Sort2 and DocumentDate into Items. The grid, the print preview and the
 * spreadsheet all read Items, so Generate must run before any print or export does anything. The
 * Addresses2 selection, Begin, End and ShowDetailDaySales are the shared state that shapes both
 * the query and the exported headers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using Caliburn.Micro;
using Common.Tools;
using Dapper;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using DrateMex.Contract;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// Screen that owns the report parameters, the computed report lines and the print, export and
	/// open-document commands.
	/// </summary>
	public class GoodsReport : SlimScreen, IPrintable
	{
		/// <summary>
		/// Uses the plain, non-daily layout: cash-register sales come back as one aggregated line
		/// rather than one line per accounting day.
		/// </summary>
		public GoodsReport() : this("Товарный отчет по дате товародвижения", false)
		{
		}

		/// <summary>
		/// showDetailDaySales is stored before anything else and later decides how LoadData groups
		/// and labels the cash-register sales.
		/// </summary>
		public GoodsReport(string displayName, bool showDetailDaySales)
		{
			ShowDetailDaySales = showDetailDaySales;
			// The default period runs from one month before today through today; LoadData treats
			// End as inclusive.
			Begin.Value = DateTime.Today.AddMonths(-1);
			End.Value = DateTime.Today;
			// Starts with an empty list so LoadData and the exports have something to enumerate
			// before Load fills in the real addresses.
			Addresses2.Value = new List<Selectable<Address>>();
			DisplayName = displayName;
			// The full print, the short print and the short Excel export each check Items for null
			// and do nothing until a report has been generated.
			Commands.Add(new PrintCommand("Товарный отчет", TruePrint));
			Commands.Add(new PrintCommand("Сокращенный товарный отчет", ExportShort));
			Commands.Add(new ExportCommand("Сокращенный товарный отчет", ExportShortExcel));

			// Disables generation while any async operation is in progress, so a second Generate
			// cannot start while one is running.
			IsAsyncOperationInProgress.Subscribe(x => IsGenerateEnabled.Value = !x);

			// Each new result set selects its first line; a null or empty result leaves
			// CurrentItem null.
			Items.Subscribe(_ => CurrentItem.Value = Items.Value?.FirstOrDefault());

			// Opening a document is allowed only for lines that carry both a document type and an
			// id; balance, header and total lines have neither.
			CurrentItem.Select(x => x != null && x.TypeDoc != null && x.Id != null)
				.Subscribe(CanShowEnter);
		}

		/// <summary>
		/// When true, the sales query groups cash-register checks by accounting date, and LoadData
		/// adds per-day lines, a sales subtotal and zero lines for days that have no sales.
		/// </summary>
		public bool ShowDetailDaySales { get; set; }

		public NotifyValue<DateTime> Begin { get; set; }

		public NotifyValue<DateTime> End { get; set; }

		/// <summary>
		/// Wraps each address with a selection flag. LoadData, the Excel header and the print
		/// document read only the selected entries.
		/// </summary>
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }

		/// <summary>
		/// Every computed line in display order, including headers and subtotals. It stays null
		/// until the first Generate completes.
		/// </summary>
		public NotifyValue<List<GoodsReportLine>> Items { get; set; }
		public NotifyValue<GoodsReportLine> CurrentItem { get; set; }
		public NotifyValue<bool> CanShowEnter { get; set; }
		/// <summary>
		/// The 'Итого по приходу' total, rebuilt by each LoadData run and also inserted into Items.
		/// </summary>
		public GoodsReportLine InGoodsReportLine { get; set; }
		public GoodsReportLine OutGoodsReportLine { get; set; }
		/// <summary>
		/// Mirrors IsAsyncOperationInProgress inverted; the constructor subscription keeps it in
		/// sync.
		/// </summary>
		public NotifyValue<bool> IsGenerateEnabled { get; set; }

		/// <summary>
		/// Rebuilds the selectable address list from Addresses on every load, which replaces any
		/// selection made earlier.
		/// </summary>
		public override async Task Load()
		{
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			await base.Load();
		}

		/// <summary>
		/// Raises the busy level around the query. The finally block lowers it even when LoadData
		/// throws, so IsGenerateEnabled does not stay false.
		/// </summary>
		public async Task Generate()
		{
			try {
				IsAsyncOperationInProgress.Level++;
				Items.Value = await Query(LoadData);
			}
			finally {
				IsAsyncOperationInProgress.Level--; 
			}
		}

		/// <summary>
		/// Builds the report in three stages. The SQL returns one line per balance or document,
		/// plus aggregated check sales. C# then adds intake and outgo totals, per-document and
		/// per-counterparty headers and totals, and optional per-day sales lines. Finally the
		/// snapshot totals are folded into both balance lines, and the list is sorted.
		/// </summary>
		public List<GoodsReportLine> LoadData(IStatelessSession session)
		{
			// Multiplier that turns a ratio into a percentage in every markup and discount formula
			// below.
			const int MarkupMaxValue = 100;
			// The snapshot for the period start may be null. In that case no snapshot date clause
			// is added to the balance branches.
			var snapshoot = StockSnapshoot.GetSnapshoot(session, Begin);
			var whereAddressClause = new List<string>();

			var addresses = new uint[0];
			// A null or empty address list means no address filter at all. A non-empty list
			// filters by the selected ids.
			if (Addresses2.Value != null && Addresses2.Value.Count > 0) {
				addresses = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
				// If addresses exist but none is selected, the condition can never be true.
				// Document branches then return no rows, but the ungrouped aggregate branches,
				// such as the balances, still return one row of nulls.
				if (addresses.Length == 0)
					whereAddressClause.Add(" false = 1 ");
				else
					whereAddressClause.Add("a.Id in @addresses ");
			}

			var snapshootDate = "";
			// This clause is added only to the two balance branches, so they count stock actions
			// dated on or after the snapshot.
			if (snapshoot != null)
				snapshootDate = "and sa.ActionDate >= @snapshootDate";

			// Every branch receives the same text. An empty clause list yields an empty string,
			// otherwise the conditions are joined by 'and' with a leading 'and'.
			var whereAddress = whereAddressClause.Count > 0 ? (" and " + whereAddressClause.Implode(" and ")) : "";
			// With day detail on, checks are grouped per accounting day, and each group carries
			// its date in DocumentDate.
			var salesGroundBy = ShowDetailDaySales ? "group by c.accounting_date" : "";
			var salesAccountingDateField = ShowDetailDaySales ? "c.accounting_date" : "null";
			// This value is placed into the Bold column of the check branch. Per-day lines come
			// back as not bold, so the short report skips them, while the single aggregated line
			// is bold.
			var salesDaySort1 = ShowDetailDaySales ? "0" : "1";

			// Each branch returns the same columns in the same order, which Dapper maps onto
			// GoodsReportLine by name. Sort1 places a branch in the layout: 0 is the opening
			// balance, 1–6 are intake rows, 11–18 are outgo rows and 40 is the closing balance.
			// Signed quantities (TypeChange 0 adds, anything else subtracts) drive the balance
			// sums, and every percentage guards against division by zero. The placeholders are
			// positional, so adding or removing a branch means renumbering every later placeholder
			// and its argument.
			var sql = string.Format(@"
select true as Bold,
	0 as Sort1,
	'Остаток на начало периода' as MovementType,
	'' as Document,
	null as DocumentDate,
	null as NumberDoc,
	'' as Counterparty,
	'Остаток на начало периода' as Description,

	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost), 2), 0) as SupplierSum,
	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost), 2), 0) as StockSum,
	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost), 2), 0) as RetailSum,

	NULLIF(round(case when sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost) <> 0 then
		round((sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost)
			- sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost))
		/ sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost) * 100, 2) else null end, 2), 0) RetailMarkupPercent,

	NULLIF(round(
		sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost)
		-
		sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost)
		, 2), 0) RetailMarkup,
	null FactSum,
	null DiscontPercent,
	null Discont,
	null Id,
	null TypeDoc,
	null FreeSaleSum
from stockactions sa
	left join stocks s on sa.StockId = s.Id
	left join addresses a on a.id = s.AddressId
where sa.ActionDate < @begin
	{0}
	{1}

Union all

select
	false Bold,
	1 as Sort1,
	'Приход' MovementType,
	'Приходная накладная' as Document,
	IFNULL(w.DocumentDate, sa.DateDoc) as DocumentDate,
	IFNULL(w.ProviderDocumentId, sa.NumberDoc) as NumberDoc,
	case
		when sa.FromIn is not null then sa.FromIn
		else 'Без контрагента'
	end as Counterparty,
	null as Description,
 	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost), 2), 0) as SupplierSum,
	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * sa.RetailCost), 2), 0) as StockSum,
	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * sa.RetailCost), 2), 0) as RetailSum,

	NULLIF( round(case when
		sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost) <> 0
	then
		(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * (sa.RetailCost - s.SupplierCost)) - 0.0)
	/ sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost) * 100
	else null end, 2), 0) as RetailMarkupPercent,

 	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * (sa.RetailCost - s.SupplierCost)), 2), 0) as RetailMarkup,
	case
		when w.SupplierSum is not null then w.SupplierSum
		when w.UserSum is not null then w.UserSum
		else w.Sum
	end as FactSum,
	null DiscontPercent,
	null Discont,
	w.Id,
	1 TypeDoc,
	null FreeSaleSum
from waybills w
	left join stockactions sa on sa.DocId = w.Id
		left join stocks s on sa.StockId = s.Id
	left join addresses a on a.id = w.AddressId
where w.status = 1
	and w.AcceptDate >= @begin
	and w.AcceptDate < @end
{2}
group by w.Id

Union all

select
	false Bold,
	2 as Sort1,
	'Приход' MovementType,
	'Переоценка' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	null Counterparty,
	null as Description,
	0 as SupplierSum,
	round(w.RetailSum - w.SrcRetailSum, 2) as StockSum,
	round(w.RetailSum - w.SrcRetailSum, 2) as RetailSum,
	round(case when w.SupplySum <> 0 then round((w.RetailSum - w.SrcRetailSum - 0.0) / w.SupplySum * 100, 2) else null end, 2) RetailMarkupPercent,
	round(w.RetailSum - w.SrcRetailSum, 2) RetailMarkup,
	round(w.RetailSum - w.SrcRetailSum, 2) FactSum,
	null DiscontPercent,
	null Discont,
	w.Id,
	{3} TypeDoc,
	null FreeSaleSum
from ReassessmentDocs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and w.SrcRetailSum < w.RetailSum
	and w.Date >= @begin
	and w.Date < @end
	{4}

union all

select
	false Bold,
	3 as Sort1,
	'Приход' MovementType,
	'Инвентаризация' as Document,
	i.Date DocumentDate,
	i.NumberDoc,
	null Counterparty,
	null as Description,
	round(i.SupplySum, 2) as SupplierSum,
	round(i.RetailSum, 2) as StockSum,
	round(i.RetailSum, 2) as RetailSum,
	round(case when i.SupplySum <> 0 then round((i.RetailSum - i.SupplySum - 0.0) / i.SupplySum * 100, 2) else null end, 2) RetailMarkupPercent,
	round(i.RetailSum - i.SupplySum, 2) RetailMarkup,
	round(i.RetailSum, 2) FactSum,
	null DiscontPercent,
	null Discont,
	i.Id,
	{5} TypeDoc,
	null FreeSaleSum
from InventoryDocs i
	left join addresses a on a.id = i.AddressId
where i.Status = 1
	and i.Date >= @begin
	and i.Date < @end
	{6}

Union all

select
	false Bold,
	4 as Sort1,
	'Приход' MovementType, 'Инвентаризация 2' as Document,
	i.Date DocumentDate, i.NumberDoc, null Counterparty,
	null as Description,
	round(i.SupplySum, 2) as SupplierSum,
	round(i.DifferenceRetailSum, 2) as StockSum,
	round(i.DifferenceRetailSum, 2) as RetailSum,
	round(case when i.SupplySum <> 0 then round((i.DifferenceRetailSum - i.SupplySum - 0.0) / i.SupplySum * 100, 2)
		else null end, 2) RetailMarkupPercent,
	round(i.DifferenceRetailSum - i.SupplySum, 2) RetailMarkup, round(i.DifferenceRetailSum, 2) FactSum,
	null DiscontPercent, null Discont,
	i.Id,
	{7} TypeDoc,
	null FreeSaleSum
from Inventory2Docs i
	left join addresses a on a.id = i.AddressId
where i.Status = 1
	and i.DifferenceRetailSum > 0
	and i.Date >= @begin
	and i.Date < @end
	{8}

Union all

select
	false Bold,
	5 as Sort1,
	'Приход' MovementType, 'Накладная перемещение ' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	aa.Name Counterparty,
	null as Description,
	round(w.SupplierSum, 2) as SupplierSum,
	round(w.RetailSum, 2) as StockSum,
	round(w.RetailSum, 2) as RetailSum,
	round(case when w.SupplierSum <> 0 then round((w.RetailSum - w.SupplierSum - 0.0) / w.SupplierSum * 100, 2) else null end, 2) RetailMarkupPercent,
	round(w.RetailSum - w.SupplierSum, 2) RetailMarkup,
	round(w.RetailSum, 2) FactSum,
	null DiscontPercent, null Discont,
	w.Id,
	{9} TypeDoc,
	null FreeSaleSum
from DisplacementDocs w
	left join addresses a on a.Id = w.DstAddressId
	left join addresses aa on aa.id = w.AddressId
where w.Status = 2
	and w.Date >= @begin
	and w.Date < @end
	{10}

Union all

select
	false Bold,
	6 as Sort1,
	'Приход' MovementType,
	'Распаковка' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	null Counterparty,
	null as Description,
	round(w.SupplySum - w.SrcSupplySum, 2) as SupplierSum,
	round(w.RetailSum - w.SrcRetailSum, 2) as StockSum,
	round(w.RetailSum - w.SrcRetailSum, 2) as RetailSum,
	0 RetailMarkupPercent,
	round(w.RetailSum - w.SrcRetailSum, 2) - round(w.SupplySum - w.SrcSupplySum, 2) RetailMarkup,
	round(w.RetailSum - w.SrcRetailSum, 2) FactSum,
	null DiscontPercent,
	null Discont,
	w.Id,
	{11} TypeDoc,
	null FreeSaleSum
from UnpackingDocs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and w.SrcRetailSum < w.RetailSum
	and w.Date >= @begin
	and w.Date < @end
	{12}

Union all

select
	false Bold,
	11 as Sort1, 'Расход' MovementType,
	'Переоценкa' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	null Counterparty,
	null as Description,
	0 as SupplierSum,
	round(w.SrcRetailSum - w.RetailSum, 2) as StockSum,
	round(w.SrcRetailSum - w.RetailSum, 2) as RetailSum,
	round(case when w.SupplySum <> 0 then round((w.SrcRetailSum - w.RetailSum - 0.0) / w.SupplySum * 100, 2) else null end, 2) RetailMarkupPercent,
	round(w.SrcRetailSum - w.RetailSum, 2) RetailMarkup,
	round(w.SrcRetailSum - w.RetailSum, 2) FactSum,
	null DiscontPercent,
	null Discont,
	w.Id,
	{13} TypeDoc,
	null FreeSaleSum
from ReassessmentDocs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and w.SrcRetailSum >= w.RetailSum
	and w.Date >= @begin
	and w.Date < @end
	{14}

Union all

select
	false Bold, 12 as Sort1,
	'Расход' MovementType,
	'Списание' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	null Counterparty,
	null as Description,
	round(w.SupplySum, 2) as SupplierSum,
	round(w.RetailSum, 2) as StockSum,
	round(w.RetailSum, 2) as RetailSum,
	round(case when w.SupplySum <> 0 then round((w.RetailSum - w.SupplySum - 0.0) / w.SupplySum * 100, 2) else null end, 2) RetailMarkupPercent,
	round(w.RetailSum - w.SupplySum, 2) RetailMarkup,
	round(w.RetailSum, 2) FactSum,
	null DiscontPercent, null Discont,
	w.Id,
	{15} TypeDoc,
	null FreeSaleSum
from WriteoffDocs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and w.Date >= @begin
	and w.Date < @end
	{16}

Union all

select
	false Bold, 13 as Sort1, 'Расход' MovementType,
	'Возврат поставщику' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	ifnull(s.FullName, UserSupplierName) Counterparty,
	null as Description,
	round(w.SupplierSum, 2) as SupplierSum,
	round(w.RetailSum, 2) as StockSum,
	round(w.RetailSum, 2) as RetailSum,
	round(case when w.SupplierSum <> 0 then round((w.RetailSum - w.SupplierSum - 0.0) / w.SupplierSum * 100, 2) else null end, 2) RetailMarkupPercent,
	round(w.RetailSum - w.SupplierSum, 2) RetailMarkup,
	round(w.RetailSum, 2) FactSum,
	null DiscontPercent, null Discont,
	w.Id,
	{17} TypeDoc,
	null FreeSaleSum
from ReturnDocs w
	left join addresses a on a.id = w.AddressId
	left join Suppliers s on s.Id = w.SupplierId
where w.Status = 1
	and w.Date >= @begin
	and w.Date < @end
	{18}

Union all

select
	false Bold, 14 as Sort1, 'Расход' MovementType, 'Инвентаризация 2 ' as Document,
	w.Date DocumentDate, w.NumberDoc, null Counterparty,
	null as Description,
	round(-w.SupplySum, 2) as SupplierSum,
	round(-w.DifferenceRetailSum, 2) as StockSum,
	round(-w.DifferenceRetailSum, 2) as RetailSum,
	round(case when w.SupplySum <> 0 then round((-w.DifferenceRetailSum - (-w.SupplySum) - 0.0) / (-w.SupplySum) * 100, 2)
		else null end, 2) RetailMarkupPercent,
	round(-w.DifferenceRetailSum - (-w.SupplySum), 2) RetailMarkup,
	round(-w.DifferenceRetailSum, 2) FactSum,
	null DiscontPercent, null Discont,
	w.Id,
	{19} TypeDoc,
	null FreeSaleSum
from Inventory2Docs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and (w.DifferenceRetailSum < 0 or w.DifferenceRetailSum = 0)
	and w.Date >= @begin
	and w.Date < @end
	{20}

Union all

select
	false Bold, 15 as Sort1, 'Расход' MovementType, 'Накладная перемещение' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	aa.Name Counterparty,
	null as Description,
	round(w.SupplierSum, 2) as SupplierSum,
	round(w.RetailSum, 2) as StockSum,
	round(w.RetailSum, 2) as RetailSum,
	round(case when w.SupplierSum <> 0 then round((w.RetailSum - w.SupplierSum - 0.0) / w.SupplierSum * 100, 2) else null end, 2) RetailMarkupPercent,
	round(w.RetailSum - w.SupplierSum, 2) RetailMarkup,
	round(w.RetailSum, 2) FactSum,
	null DiscontPercent, null Discont,
	w.Id,
	{21} TypeDoc,
	null FreeSaleSum
from DisplacementDocs w
	left join addresses aa on aa.Id = w.DstAddressId
	left join addresses a on a.id = w.AddressId
where w.Status in (1, 2)
	and w.Date >= @begin
	and w.Date < @end
	{22}

union all

select
	false Bold, 16 as Sort1,
	'Расход' MovementType,
	'Расходная накладная' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	c.Name Counterparty,
	null as Description,
	round(w.SupplyAmount, 2) as SupplierSum,
	round(w.RetailAmount, 2) as StockSum,
	round(w.RetailAmount, 2) as RetailSum,
	round(case when w.SupplyAmount <> 0 then round((w.RetailAmount - w.SupplyAmount - 0.0) / w.SupplyAmount * 100, 2) else null end, 2) RetailMarkupPercent,
	round(w.RetailAmount - w.SupplyAmount, 2) RetailMarkup,
	w.Amount as FactSum,
	null DiscontPercent,
	null Discont,
	w.Id,
	w.DocType,
	null FreeSaleSum
from ShippingDocs w
	join addresses a on a.Id = w.AddressId
	left join companies c on w.ShipToId = c.Id
where w.Status = 1
	and w.Date >= @begin
	and w.Date < @end
	{23}

Union all

select
	{24} Bold,
	17 as Sort1,
	'Расход' MovementType,
	'' as Document,
	{25} as DocumentDate,
	null as NumberDoc,
	null as Counterparty,
	'   Продажи по кассе' as Description,

	round(sum(c.SupplySum * case when c.CheckType = 1 then -1 else 1 end), 2) as SupplierSum,

	round(sum(c.StockSum * case when c.CheckType = 1 then -1 else 1 end), 2) as StockSum,

	round(sum(c.RetailSum * case when c.CheckType = 1 then -1 else 1 end), 2) as RetailSum,

	round(case when sum(c.SupplySum * case when c.CheckType = 1 then -1 else 1 end) <> 0 then round((sum(c.StockSum * case when c.CheckType = 1 then -1 else 1 end) - sum(c.SupplySum * case when c.CheckType = 1 then -1 else 1 end) - 0.0) / sum(c.SupplySum * case when c.CheckType = 1 then -1 else 1 end) * 100, 2) else null end, 2) RetailMarkupPercent,

	round(sum(c.StockSum * case when c.CheckType = 1 then -1 else 1 end - c.SupplySum * case when c.CheckType = 1 then -1 else 1 end), 2) RetailMarkup,

	round(sum(c.RetailSum * case when c.CheckType = 1 then -1 else 1 end - c.DiscountSum * case when c.CheckType = 1 then -1 else 1 end), 2) FactSum,

	round(case when sum(c.RetailSum * case when c.CheckType = 1 then -1 else 1 end) <> 0 and sum(c.DiscountSum * case when c.CheckType = 1 then -1 else 1 end) <> 0 then round(sum(c.DiscountSum * case when c.CheckType = 1 then -1 else 1 end) / sum(c.RetailSum * case when c.CheckType = 1 then -1 else 1 end) * 100, 2) else null end, 2) DiscontPercent,

	round(case when sum(c.DiscountSum * case when c.CheckType = 1 then -1 else 1 end) <> 0 then sum(DiscountSum * case when c.CheckType = 1 then -1 else 1 end) else null end, 2) Discont,

	null Id,
	{26} TypeDoc,

	round(sum(c.FreeSaleSum * case when c.CheckType = 1 then -1 else 1 end), 2) FreeSaleSum
from Checks c
	left join addresses a on a.Id = c.AddressId
where c.accounting_date >= @begin
	and c.accounting_date < @end
	and c.status = 0
	{27}
	{28}
Union all

select
	false Bold,
	18 as Sort1,
	'Расход' MovementType,
	'Распаковка (без округл.)' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	null Counterparty,
	null as Description,
	round(w.SrcSupplySum - w.SupplySum, 2) as SupplierSum,
	round(w.SrcRetailSum - w.RetailSum, 2) as StockSum,
	round(w.SrcRetailSum - w.RetailSum, 2) as RetailSum,
	0 RetailMarkupPercent,
	round(w.SrcRetailSum - w.RetailSum, 2) - round(w.SrcSupplySum - w.SupplySum, 2) RetailMarkup,
	round(w.SrcRetailSum - w.RetailSum, 2) FactSum,
	null DiscontPercent,
	null Discont,
	w.Id,
	{29} TypeDoc,
	null FreeSaleSum
from UnpackingDocs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and w.SrcRetailSum >= w.RetailSum
	and w.Date >= @begin
	and w.Date < @end
	{30}

union
select true as Bold,
	40 as Sort1,
	'Остаток на конец периода' as MovementType,
	'' as Document,
	null as DocumentDate,
	null as NumberDoc,
	'' as Counterparty,
	'Остаток на конец периода' as Description,

	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost), 2), 0) as SupplierSum,
	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost), 2), 0) as StockSum,
	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost), 2), 0) as RetailSum,

	NULLIF(round(case when sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost) <> 0 then
		round((sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost)
			- sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost))
		/ sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost) * 100, 2) else null end, 2), 0) RetailMarkupPercent,

	NULLIF(round(
		sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost)
		-
		sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost)
		, 2), 0) RetailMarkup,
	null FactSum,
	null DiscontPercent,
	null Discont,
	null Id,
	null TypeDoc,
	null FreeSaleSum
from stockactions sa
	left join stocks s on sa.StockId = s.Id
	left join addresses a on a.id = s.AddressId
where sa.ActionDate < @end
	{31}
	{32}
", snapshootDate, whereAddress, whereAddress, 3, whereAddress, 2, whereAddress, 8,
 whereAddress, 6, whereAddress, 10, whereAddress, 3, whereAddress, 4, whereAddress, 5, whereAddress, 8,
 whereAddress, 6, whereAddress, whereAddress, salesDaySort1, salesAccountingDateField, 12, whereAddress,
 salesGroundBy, 10, whereAddress, snapshootDate, whereAddress);

			// End gets one extra day so the '< @end' comparisons include the whole last day: a
			// period ending on day D covers everything before D+1 00:00. The addresses array is
			// bound to the 'in @addresses' clause, and a null snapshot passes a null date that no
			// clause references.
			var list = session.Connection.Query<GoodsReportLine>(sql,
				new {
					begin = Begin.Value,
					end = End.Value.AddDays(1),
					addresses,
					snapshootDate = snapshoot?.Date
				}).ToList();

			// Distinct, non-empty document names in the order they first appear. Each one gets its
			// own 'Вид движения' header and 'Итого по документу' total.
			var docList = new List<string>();
			// Keyed by document name plus counterparty, with the counterparty as value. Each entry
			// later becomes a counterparty header and total within its document group.
			var customerDocList = new Dictionary<string, string>();
			// These accumulators start at 0 and only ever receive non-null additions, so they are
			// never null and the HasValue checks below always pass.
			decimal? totalSupplierSum = 0;
			decimal? totalStockSum = 0;
			decimal? totalRetailSum = 0;
			decimal? totalRetailMarkup = 0;
			decimal? totalFactSum = 0;
			decimal? totalDiscount = 0;
			decimal? totalSupplierSumOut = 0;
			decimal? totalStockSumOut = 0;
			decimal? totalRetailSumOut = 0;
			decimal? totalRetailMarkupOut = 0;
			decimal? totalFactSumOut = 0;
			decimal? totalFreeSaleSumOut = 0;
			decimal? totalDiscountOut = 0;

			// Only SQL lines are in the list at this point, so the totals below cover document and
			// sales lines, not headers or other totals.
			foreach (var item in list) {
				// Balance lines have an empty Document and are skipped, so they never form a
				// document group.
				if (!docList.Contains(item.Document) && !string.IsNullOrEmpty(item.Document))
					docList.Add(item.Document);

				//для детализации по дням выводим уникальные контрагента и документ
				if (!String.IsNullOrEmpty(item.Counterparty))
					if (!customerDocList.Keys.Contains(item.Document + item.Counterparty) || !customerDocList.Values.Contains(item.Counterparty))
						customerDocList.Add(item.Document + item.Counterparty, item.Counterparty);

				// Only lines whose MovementType is exactly 'Приход' count toward intake. Balance
				// lines carry a different MovementType and are left out.
				if (item.MovementType == "Приход") {
					if (item.SupplierSum != null)
						totalSupplierSum += item.SupplierSum;

					if (item.StockSum != null)
						totalStockSum += item.StockSum;

					if (item.RetailSum != null)
						totalRetailSum += item.RetailSum;

					if (item.RetailMarkup != null)
						totalRetailMarkup += item.RetailMarkup;

					if (item.FactSum != null)
						totalFactSum += item.FactSum;

					if (item.Discont != null)
						totalDiscount += item.Discont;
				}

				// Same filter for 'Расход' lines. Only outgo collects FreeSaleSum, which comes
				// from the check branch.
				if (item.MovementType == "Расход") {
					if (item.SupplierSum != null)
						totalSupplierSumOut += item.SupplierSum;

					if (item.StockSum != null)
						totalStockSumOut += item.StockSum;

					if (item.RetailSum != null)
						totalRetailSumOut += item.RetailSum;

					if (item.RetailMarkup != null)
						totalRetailMarkupOut += item.RetailMarkup;

					if (item.FactSum != null)
						totalFactSumOut += item.FactSum;

					if (item.FreeSaleSum != null)
						totalFreeSaleSumOut += item.FreeSaleSum;

					if (item.Discont != null)
						totalDiscountOut += item.Discont;
				}
			}

			//процент наценки прихода
			decimal? supplyRetailMarkupPercent = 0;
			// Intake markup percentage is (stock − supplier) / supplier × 100. For example,
			// supplier 200 and stock 250 give 25.00. It stays 0 when the supplier total is 0.
			if (totalSupplierSum.HasValue
				&& totalSupplierSum != 0) {

				supplyRetailMarkupPercent = ((totalStockSum - totalSupplierSum) / totalSupplierSum * MarkupMaxValue);
				if (supplyRetailMarkupPercent != null)
					supplyRetailMarkupPercent = Math.Round(supplyRetailMarkupPercent.Value, 2);
			}

			//процент скидки/накидки
			decimal? supplyDiscontPercent = null;
			if (totalDiscount.HasValue
				&& totalRetailSum.HasValue
				&& totalRetailSum != 0) {

				// For example, a discount of 5 on a retail total of 250 gives 2.00. It stays null
				// when the retail total is 0.
				supplyDiscontPercent = totalDiscount / totalRetailSum * MarkupMaxValue;
				if (supplyDiscontPercent != null)
					supplyDiscontPercent = Math.Round(supplyDiscontPercent.Value, 2);
			}

			// Sort1 9 places this total after all intake branches (1–6) and before the 'РАСХОД'
			// header (10). A zero discount or discount percentage is shown as empty rather than 0.
			InGoodsReportLine = new GoodsReportLine
			{
				Bold = true,
				Sort1 = 9,
				Sort2 = 0,
				MovementType = "",
				Counterparty = "",
				Document = "",
				Description = "Итого по приходу ",
				SupplierSum = totalSupplierSum.HasValue ? Math.Round(totalSupplierSum.Value, 2) : totalSupplierSum,
				StockSum = totalStockSum.HasValue ? Math.Round(totalStockSum.Value, 2) : totalStockSum,
				RetailSum = totalRetailSum.HasValue ? Math.Round(totalRetailSum.Value, 2) : totalRetailSum,
				RetailMarkupPercent = supplyRetailMarkupPercent.HasValue ? Math.Round(supplyRetailMarkupPercent.Value, 2) : supplyRetailMarkupPercent,
				RetailMarkup = totalRetailMarkup.HasValue ? Math.Round(totalRetailMarkup.Value, 2) : totalRetailMarkup,
				FactSum = totalFactSum.HasValue ? Math.Round(totalFactSum.Value, 2) : totalFactSum,
				FreeSaleSum = null,
				DiscontPercent = supplyDiscontPercent != 0 ? supplyDiscontPercent : null,
				Discont = totalDiscount != 0 ? totalDiscount : null
			};
			// This line has an empty Document and Counterparty, so the document and counterparty
			// passes below ignore it.
			list.Add(InGoodsReportLine);

			// Outgo uses the same formula as intake. Sales lines add StockSum and SupplySum, so
			// check margins count toward it.
			decimal? retailMarkupPercent = 0;
			if (totalSupplierSumOut.HasValue && totalSupplierSumOut != 0) {
				retailMarkupPercent = ((totalStockSumOut - totalSupplierSumOut) / totalSupplierSumOut * MarkupMaxValue);
				if (retailMarkupPercent != null)
					retailMarkupPercent = Math.Round(retailMarkupPercent.Value, 2);
			}

			decimal? discountPercent = null;
			if (totalDiscountOut.HasValue && totalRetailSumOut.HasValue && totalRetailSumOut != 0) {
				discountPercent = (totalDiscountOut / totalRetailSumOut * MarkupMaxValue);
				if (discountPercent != null)
					discountPercent = Math.Round(discountPercent.Value, 2);
			}

			// Sort1 20 places this total after every outgo branch (11–18) and before the closing
			// balance (40).
			OutGoodsReportLine = new GoodsReportLine
			{
				Bold = true,
				Sort1 = 20,
				Sort2 = 0,
				MovementType = "",
				Counterparty = "",
				Document = "",
				Description = "Итого по расходу ",
				SupplierSum = totalSupplierSumOut.HasValue ? Math.Round(totalSupplierSumOut.Value, 2) : totalSupplierSumOut,
				StockSum = totalStockSumOut.HasValue ? Math.Round(totalStockSumOut.Value, 2) : totalStockSumOut,
				RetailSum = totalRetailSumOut.HasValue ? Math.Round(totalRetailSumOut.Value, 2) : totalRetailSumOut,
				RetailMarkupPercent = retailMarkupPercent,
				RetailMarkup = totalRetailMarkupOut.HasValue ? Math.Round(totalRetailMarkupOut.Value, 2) : totalRetailMarkupOut,
				FactSum = totalFactSumOut.HasValue ? Math.Round(totalFactSumOut.Value, 2) : totalFactSumOut,
				FreeSaleSum = totalFreeSaleSumOut.HasValue ? Math.Round(totalFreeSaleSumOut.Value, 2) : totalFreeSaleSumOut,
				DiscontPercent = discountPercent != 0 ? discountPercent : null,
				Discont = totalDiscountOut != 0 ? totalDiscountOut : null

			};
			list.Add(OutGoodsReportLine);

			//расчитываем итого по документу
			int sort2 = 0; // для сортировки между sort и сортировка по итогу контрагента
			// For each document name, Sort2 int.MaxValue puts the total after that document's
			// lines and Sort2 -1 puts the header before them. Both take the Sort1 of the last line
			// that matched.
			foreach (var doc in docList) {
				int sort = 0;
				// The total starts with Sort1 0 and no Document, so it never matches a later
				// document name in this same loop.
				var docTotal = new GoodsReportLine {
					Bold = true,
					Sort1 = sort,
					Sort2 = int.MaxValue,
					Description = "   Итого по документу " + doc
				};

				foreach (var item in list) {
					if (doc == item.Document) {
						// Names that differ only by a trailing space, such as the intake and outgo
						// displacement names, are separate docList entries and so get separate
						// totals.
						sort = docTotal.Sort1 = item.Sort1;
						docTotal.Collect(item);
					}
				}

				// The prefix covers both unpacking branches. For these only the discount
				// percentage is recomputed, and only when the retail sum is non-zero.
				if (doc.StartsWith("Распаковка")) {
					if (docTotal.RetailSum != 0)
						docTotal.DiscontPercent =
							NullableHelper.Round(docTotal.Discont/docTotal.RetailSum*MarkupMaxValue, 2);
				}
				else {
					docTotal.UpdatePercents();
				}

				list.Add(docTotal);
				// Header for the group; it has no amounts.
				list.Add(new GoodsReportLine
				{
					Bold = true,
					Sort1 = sort,
					Sort2 = -1,
					MovementType = "",
					Counterparty = "",
					Document = "",
					Description = "   Вид движения " + doc
				});

				sort2++;
			}

			//расчитываем итого по контрагенту
			sort2 = 1;
			// Entries are processed in key order. Each gets a Sort2 value shared by its own lines,
			// its header and its total, so its lines stay together inside the document, between
			// the document header (-1) and the document total (int.MaxValue).
			foreach (var customerDoc in customerDocList.OrderBy(x => x.Key)) {
				int sort = 0;
				decimal? totalSupplierCounterpartySum = 0;
				decimal? totalStockCounterpartySum = 0;
				decimal? totalRetailCounterpartySum = 0;
				decimal? totalRetailMarkupCounterparty = 0;
				decimal? totalFactCounterpartySum = 0;
				decimal? totalDiscountCounterparty = 0;

				// A line matches when its Document + Counterparty equals the key and its
				// Counterparty equals the value. Totals and headers added above have a null
				// Counterparty and never match.
				foreach (var item in list) {
					if (customerDoc.Key == item.Document + item.Counterparty
						&& customerDoc.Value == item.Counterparty) {
						if (item.SupplierSum != null)
							totalSupplierCounterpartySum += item.SupplierSum;

						if (item.StockSum != null)
							totalStockCounterpartySum += item.StockSum;

						if (item.RetailSum != null)
							totalRetailCounterpartySum += item.RetailSum;

						if (item.RetailMarkup != null)
							totalRetailMarkupCounterparty += item.RetailMarkup;

						if (item.FactSum != null)
							totalFactCounterpartySum += item.FactSum;

						if (item.Discont != null)
							totalDiscountCounterparty += item.Discont;

						sort = item.Sort1;
						// Rewrites Sort2 on the matched source line itself, moving it into this
						// counterparty's slot in the final sort.
						item.Sort2 = sort2;
					}
				}

				// Uses the same markup formula as the period totals, but leaves the value null
				// instead of 0 when the supplier sum is 0.
				decimal? totalRetailMarkupPercent = null;
				if (totalSupplierCounterpartySum != 0 && totalSupplierCounterpartySum != null) {
					totalRetailMarkupPercent =
						((totalStockCounterpartySum - totalSupplierCounterpartySum) / totalSupplierCounterpartySum * MarkupMaxValue);
					totalRetailMarkupPercent = Math.Round(totalRetailMarkupPercent.Value, 2);
				}

				decimal? totalDiscountPercent = null;
				// The accumulators are never null here, so only a zero retail total skips the
				// division.
				if (totalRetailCounterpartySum != 0) {
					totalDiscountPercent = NullableHelper.Round(totalDiscountCounterparty
						/ totalRetailCounterpartySum * MarkupMaxValue, 2);
				}

				// A date 100 years ahead makes the ThenBy on DocumentDate place this total after
				// the dated lines of its group.
				list.Add(new GoodsReportLine
				{
					Bold = true,
					Sort1 = sort,
					Sort2 = sort2,
					Counterparty = customerDoc.Value,
					DocumentDate = DateTime.Today.AddYears(100),
					Description = "      Итого по контрагенту " + customerDoc.Value,
					SupplierSum = Math.Round(totalSupplierCounterpartySum.Value, 2),
					StockSum = Math.Round(totalStockCounterpartySum.Value, 2),
					RetailSum = Math.Round(totalRetailCounterpartySum.Value, 2),
					RetailMarkupPercent = NullableHelper.Round(totalRetailMarkupPercent, 2),
					RetailMarkup = Math.Round(totalRetailMarkupCounterparty.Value, 2),
					FactSum = Math.Round(totalFactCounterpartySum.Value, 2),
					FreeSaleSum = null,
					DiscontPercent = totalDiscountPercent != 0 ? totalDiscountPercent : null,
					Discont = totalDiscountCounterparty != 0 ? totalDiscountCounterparty : null
				});

				// The header has no DocumentDate. A null DateTime? sorts before any date, so
				// within the same Sort1 and Sort2 the header comes first.
				list.Add(new GoodsReportLine
				{
					Bold = true,
					Sort1 = sort,
					Sort2 = sort2,
					Counterparty = customerDoc.Value,
					Description = "       " + customerDoc.Value
				});

				sort2++;
			}

			// The sales header and total use Sort1 17, the check branch's slot, with Sort2 -1 and
			// int.MaxValue to bracket the per-day lines.
			if (ShowDetailDaySales) {
				list.Add(new GoodsReportLine {
					Bold = true,
					Sort1 = 17,
					Sort2 = -1,
					MovementType = "",
					Counterparty = "",
					Document = "",
					Description = "   Вид движения Продажи по кассе"
				});

				var salesTotal = new GoodsReportLine {
					Bold = true,
					Sort1 = 17,
					Sort2 = int.MaxValue,
					Description = "   Итого Продажи по кассе"
				};
				// A deferred query over list. Each later Any re-enumerates the list and so also
				// sees zero lines added earlier in the loop.
				var details = list.Where(i => i.TypeDoc == InventoryDocType.Checked);
				foreach (var detail in details.Where(i => i.TypeDoc == InventoryDocType.Checked)) {
					// Each sales line is labelled with its accounting date, indented under the
					// sales header.
					detail.Description = $"         {detail.DocumentDate:d}";
					salesTotal.Collect(detail);
				}

				// An all-null sales FreeSaleSum shows as 0 on the subtotal.
				if (salesTotal.FreeSaleSum == null) salesTotal.FreeSaleSum = 0;

				salesTotal.UpdatePercents();
				list.Add(salesTotal);

				// Adds a zero line for every day from Begin through End that has no sales line.
				// These lines are not bold, so the short report and short export leave them out.
				for (var date = Begin.Value.Date; date < End.Value.AddDays(1); date = date.AddDays(1)) {
					if (!details.Any(i => i.DocumentDate == date))
						list.Add(new GoodsReportLine {
							Sort1 = 17,
							DocumentDate = date,
							Description = $"         {date:d}",
							SupplierSum = 0,
							StockSum = 0,
							FactSum = 0,
							FreeSaleSum = 0,
							RetailSum = 0,
							RetailMarkup = 0,
							TypeDoc = InventoryDocType.Checked
						});
				}
			}

			// Sort1 0 with Sort2 1 places the 'ПРИХОД' heading after the opening balance. The
			// query leaves Sort2 unset on that balance line.
			list.Add(new GoodsReportLine
			{
				Bold = true,
				Sort1 = 0,
				Sort2 = 1,
				Description = "ПРИХОД"
			});

			// Sort1 10 places the 'РАСХОД' heading between the intake total (9) and the first
			// outgo branch (11).
			list.Add(new GoodsReportLine
			{
				Bold = true,
				Sort1 = 10,
				Sort2 = 1,
				Description = "РАСХОД"
			});

			// Rebuilds the filter without the leading 'and', because here it follows 'where'
			// directly.
			whereAddress = whereAddressClause.Implode(" and ");
			// Sums the stock_snapshoots quantities at supplier and retail cost for the selected
			// addresses.
			var totalSql = @"
select
	NULLIF(round(sum(ss.quantity * s.SupplierCost), 2), 0) as SupplierSum,
	NULLIF(round(sum(ss.quantity * s.RetailCost), 2), 0) as RetailSum
from stock_snapshoots ss
	join stocks s on s.id = ss.stock_id
	join addresses a on a.id = s.AddressId
where " + whereAddress;

			// The same addresses array binds the 'in @addresses' clause, if one is present.
			var total = session.Connection.Query<GoodsReportLine>(totalSql,
				new {
					addresses
				}).FirstOrDefault();

			// The snapshot total gets StockSum equal to RetailSum and a markup of retail minus
			// supplier, matching the balance lines' columns, and is then added into both balance
			// lines.
			if (total != null) {
				total.StockSum = total.RetailSum;
				total.RetailMarkup = total.RetailSum - total.SupplierSum;
				// First cannot fail here, because each balance branch aggregates without GROUP BY
				// and therefore always returns one row. UpdatePercents recomputes the percentages
				// from the new sums.
				var balance1 = list.First(x => x.MovementType == "Остаток на начало периода");
				balance1.Collect(total);
				balance1.UpdatePercents();
				var balance2 = list.First(x => x.MovementType == "Остаток на конец периода");
				balance2.Collect(total);
				balance2.UpdatePercents();
			}

			// The final layout comes only from this sort: Sort1 picks the section, Sort2 the group
			// inside it, and DocumentDate the order within a group.
			return list
				.OrderBy(x => x.Sort1)
				.ThenBy(x => x.Sort2)
				.ThenBy(x => x.DocumentDate)
				.ToList();
		}

		/// <summary>
		/// Full export of every line. It returns null until a report has been generated.
		/// </summary>
		public override IResult Export()
		{
			if (Items.Value == null)
				return null;

			return Export(Items.Value);
		}

		/// <summary>
		/// The short variant keeps only bold lines: balances, headings, and document, counterparty
		/// and sales totals.
		/// </summary>
		public async Task ExportShortExcel()
		{
			if (Items.Value == null)
				return;

			var exportResult = Export(Items.Value.Where(i => i.Bold));
			await ExecuteAsync(exportResult);
		}

		/// <summary>
		/// Prints the same bold-only selection as ExportShortExcel, through the print preview.
		/// </summary>
		public async Task ExportShort()
		{
			if (Items.Value == null)
				return;

			// Saves the grid's current view first, so the persisted column settings read while
			// building the document are up to date.
			TableSettings.SaveView(GetView());
			var document = PrepareGoodsReportDocumentForPrint(true);
			await PreviewAsync(document, DisplayName);
		}

		/// <summary>
		/// Writes a form-style HSSF sheet: a signature and title block in rows 1–14, a column
		/// header at row 17, one row per line, and signature fields after the table. Column
		/// visibility follows the persisted grid settings.
		/// </summary>
		IResult Export(IEnumerable<GoodsReportLine> items)
		{
			TableSettings.SaveView(GetView());

			// Daily and non-daily reports store their grid columns under different keys, so the
			// export picks the key matching ShowDetailDaySales.
			var keyColumnSettings = "GoodsReport.Items";
			if (ShowDetailDaySales) keyColumnSettings = "GoodsReportDaySales.Items";
			var columnSettings = TableSettings.Persisted.Where(i => i.Key == keyColumnSettings).FirstOrDefault()
				.Value;

			// The index matches the position of the same value in each row array built below.
			// Visibility starts true and is overridden from settings.
			var columns = new List<(int index, string title, bool isVisible)>
			{
				(0, "Вид движения/Контрагент/Документ", true),
				(1, "Стоимость в ценах поставщика", true),
				(2, "Стоимость в складских ценах", true),
				(3, "Наценка, %", true),
				(4, "Наценка", true),
				(5, "Стоимость в фактических ценах", true),
				(6, "Свободная продажа", true),
				(7, "Скидка/Накидка, %", true),
				(8, "Скидка/Накидка, руб", true),
			};
			// A setting matches a column by its exact title text. Settings whose names match no
			// title are ignored.
			columnSettings.ForEach(x => {
				if (columns.Any(c => c.title == x.Name)) {
					var idx = columns.FindIndex(c => c.title == x.Name);
					columns[idx] = (columns[idx].index, columns[idx].title, x.IsVisible);
				}
			});

			var workbook = new NPOI.HSSF.UserModel.HSSFWorkbook();
			var sheet = workbook.CreateSheet("Экспорт");
			sheet.DefaultColumnWidth = 15;
			// Column widths are in 1/256 of a character, so column 0 is a narrow margin and column
			// 1 holds the wide description text.
			sheet.SetColumnWidth(0, 700);
			sheet.SetColumnWidth(1, 13000);
			var boldFont = workbook.CreateFont();
			boldFont.Boldweight = (short)FontBoldWeight.Bold;
			var boldFontStyle = workbook.CreateCellStyle();
			boldFontStyle.SetFont(boldFont);
			var boldFontCenterStyle = workbook.CreateCellStyle();
			boldFontCenterStyle.Alignment = HorizontalAlignment.Center;
			boldFontCenterStyle.SetFont(boldFont);
			var font = workbook.CreateFont();
			// Font height is in twentieths of a point: 20 × 20 = 400, a 20-point title font.
			font.FontHeight = 20 * 20;
			font.Boldweight = (short)FontBoldWeight.Bold;
			var leftAlignCenterStyle = workbook.CreateCellStyle();
			leftAlignCenterStyle.VerticalAlignment = VerticalAlignment.Top;
			var centerAlignCenterStyle = workbook.CreateCellStyle();
			centerAlignCenterStyle.Alignment = HorizontalAlignment.Center;
			centerAlignCenterStyle.VerticalAlignment = VerticalAlignment.Top;
			var centerAlignCenterFontStyle = workbook.CreateCellStyle();
			centerAlignCenterFontStyle.Alignment = HorizontalAlignment.Center;
			centerAlignCenterFontStyle.VerticalAlignment = VerticalAlignment.Bottom;
			centerAlignCenterFontStyle.SetFont(font);

			// The table starts at sheet row 17, leaving rows 15 and 16 empty below the title
			// block.
			var numberRow = 17;

			var headerRow = sheet.CreateRow(1); //Пустая строка
			ExcelExporter.SetCellValue(headerRow, 1, "");
			headerRow.Cells[0].CellStyle = leftAlignCenterStyle;
			var cellRMerge = new CellRangeAddress(1, 1, 1, 3);
			sheet.AddMergedRegion(cellRMerge);

			var addresses2 = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Name).ToList();
			var shops = "";
			// Joins the selected address names with a line break and a space. No selection leaves
			// the cell empty.
			foreach (var shop in addresses2) {
				if (shops == "")
					shops += shop;
				else
					shops = shops + "\n " + shop;
			}

			ExcelExporter.SetCellValue(headerRow, 4, shops);
			headerRow.Cells[1].CellStyle = leftAlignCenterStyle;
			cellRMerge = new CellRangeAddress(1, 1, 4, 8);
			sheet.AddMergedRegion(cellRMerge);
			headerRow.Height = 500;

			// Approval and deadline block. Merged regions span columns 1–6 for labels and 7–8 for
			// dates.
			headerRow = sheet.CreateRow(2); //Начинается заголовок 1
			ExcelExporter.SetCellValue(headerRow, 1, "Утверждаю");
			headerRow.Cells[0].CellStyle = boldFontStyle;
			cellRMerge = new CellRangeAddress(2, 2, 1, 6);
			sheet.AddMergedRegion(cellRMerge);
			ExcelExporter.SetCellValue(headerRow, 7, "Срок представления");
			cellRMerge = new CellRangeAddress(2, 2, 7, 8);
			sheet.AddMergedRegion(cellRMerge);
			headerRow = sheet.CreateRow(3); //заголовок 2
			ExcelExporter.SetCellValue(headerRow, 1, "Директор");
			cellRMerge = new CellRangeAddress(3, 3, 1, 6);
			sheet.AddMergedRegion(cellRMerge);
			cellRMerge = new CellRangeAddress(3, 3, 7, 8);
			sheet.AddMergedRegion(cellRMerge);
			headerRow = sheet.CreateRow(4); //заголовок 3
			ExcelExporter.SetCellValue(headerRow, 7, "Дата");
			headerRow.Cells[0].CellStyle = centerAlignCenterStyle;
			cellRMerge = new CellRangeAddress(4, 5, 7, 8);
			sheet.AddMergedRegion(cellRMerge);

			headerRow = sheet.CreateRow(6); //заголовок 4
			ExcelExporter.SetCellValue(headerRow, 1, "Отчет проверил");
			headerRow.Cells[0].CellStyle = boldFontStyle;
			cellRMerge = new CellRangeAddress(6, 6, 1, 6);
			sheet.AddMergedRegion(cellRMerge);
			ExcelExporter.SetCellValue(headerRow, 7, "Отчет представлен");
			cellRMerge = new CellRangeAddress(7, 7, 7, 8);
			sheet.AddMergedRegion(cellRMerge);
			headerRow = sheet.CreateRow(8); //дата ? -пустая
			ExcelExporter.SetCellValue(headerRow, 7, "Дата");
			headerRow.Cells[0].CellStyle = centerAlignCenterStyle;
			cellRMerge = new CellRangeAddress(8, 9, 7, 8);
			sheet.AddMergedRegion(cellRMerge);

			headerRow = sheet.CreateRow(10); //дата текущая
			ExcelExporter.SetCellValue(headerRow, 7, "Дата составления");
			headerRow.Cells[0].CellStyle = centerAlignCenterStyle;
			cellRMerge = new CellRangeAddress(10, 10, 7, 8);
			sheet.AddMergedRegion(cellRMerge);

			headerRow = sheet.CreateRow(11); //дата текущая2
			// Stamps the export date on the form in day.month.year format.
			ExcelExporter.SetCellValue(headerRow, 7, DateTime.Now.ToString("dd.MM.yyyy") ?? "");
			headerRow.Cells[0].CellStyle = centerAlignCenterStyle;
			cellRMerge = new CellRangeAddress(11, 11, 7, 8);
			sheet.AddMergedRegion(cellRMerge);

			headerRow = sheet.CreateRow(12); //заголовок 5    
			ExcelExporter.SetCellValue(headerRow, 1, "О Т Ч Е Т");
			headerRow.Cells[0].CellStyle = centerAlignCenterFontStyle;
			headerRow.Height = 1000;
			cellRMerge = new CellRangeAddress(12, 12, 1, 8);
			sheet.AddMergedRegion(cellRMerge);
			headerRow = sheet.CreateRow(13);  //заголовок 6
			ExcelExporter.SetCellValue(headerRow, 1, "о финансово-хозяйственной деятельности");
			headerRow.Cells[0].CellStyle = boldFontCenterStyle;
			cellRMerge = new CellRangeAddress(13, 13, 1, 8);
			sheet.AddMergedRegion(cellRMerge);
			headerRow  = sheet.CreateRow(14); //За период с .. по ..
			// States the period as entered, End inclusive, matching what the query covered.
			ExcelExporter.SetCellValue(headerRow, 1, $"за период с {Begin.Value.ToShortDateString()} по {End.Value.ToShortDateString()}");
			headerRow.Cells[0].CellStyle = boldFontCenterStyle;
			cellRMerge = new CellRangeAddress(14, 14, 1, 8);
			sheet.AddMergedRegion(cellRMerge);
			//таблица
			var cellstyle = workbook.CreateCellStyle();
			cellstyle.SetFont(boldFont);
			cellstyle.BorderBottom = BorderStyle.Medium;
			cellstyle.BorderLeft = BorderStyle.Medium;
			cellstyle.BorderTop = BorderStyle.Medium;
			cellstyle.BorderRight = BorderStyle.Medium;
			cellstyle.WrapText = true;
			cellstyle.VerticalAlignment = VerticalAlignment.Top;
			cellstyle.Alignment = HorizontalAlignment.Center;
			// numberRow is post-incremented, so this header goes to row 17 and the first data row
			// to row 18.
			var row = sheet.CreateRow(numberRow++); // заголовок 7
			row.Height = 900;


			// Visible titles are packed to the left from sheet column 1. Hidden columns leave no
			// gap, so sheet columns stop lining up with the fixed indexes in the columns list.
			var cellIndex = 0;
			for (var i = 0; i < columns.Count(); i++) {
				if (columns[i].isVisible) {
					ExcelExporter.SetCellValue(row, cellIndex + 1, columns[i].title);
					row.Cells[cellIndex].CellStyle = cellstyle;
					cellIndex++;
				}
			}

			// Nine display values in the order of the columns list, rounded to 2 decimals with
			// nulls kept, followed by the Bold flag as the last element.
			var values = items.Select((o, i) => new object[] {
				o.Description,
				o.SupplierSum != null ? Math.Round(o.SupplierSum.Value, 2) : o.SupplierSum,
				o.StockSum != null ? Math.Round(o.StockSum.Value, 2) : o.StockSum,
				o.RetailMarkupPercent != null ? Math.Round(o.RetailMarkupPercent.Value, 2) : o.RetailMarkupPercent,
				o.RetailMarkup != null ? Math.Round(o.RetailMarkup.Value, 2) : o.RetailMarkup,
				o.FactSum != null ? Math.Round(o.FactSum.Value, 2) : o.FactSum,
				o.FreeSaleSum != null ? Math.Round(o.FreeSaleSum.Value, 2) : o.FreeSaleSum,
				o.DiscontPercent != null ? Math.Round(o.DiscontPercent.Value, 2) : o.DiscontPercent,
				o.Discont != null ? Math.Round(o.Discont.Value, 2) : o.Discont,
				o.Bold
			});

			var mystyle = workbook.CreateCellStyle();
			mystyle.SetFont(boldFont);
			mystyle.BorderBottom = BorderStyle.Medium;
			mystyle.BorderLeft = BorderStyle.Medium;
			mystyle.BorderTop = BorderStyle.Medium;
			mystyle.BorderRight = BorderStyle.Medium;
			mystyle.WrapText = true;
			mystyle.VerticalAlignment = VerticalAlignment.Top;

			var mystyle1 = workbook.CreateCellStyle();
			mystyle1.BorderBottom = BorderStyle.Medium;
			mystyle1.BorderLeft = BorderStyle.Medium;
			mystyle1.BorderTop = BorderStyle.Medium;
			mystyle1.BorderRight = BorderStyle.Medium;
			mystyle1.WrapText = true;
			mystyle1.VerticalAlignment = VerticalAlignment.Top;

			// Each line takes one sheet row. Bold lines get the bold bordered style and the rest
			// get the plain bordered one.
			foreach (var value in values) {
				row = sheet.CreateRow(numberRow++);
				var z = 0;
				var j = 0;
				// The loop stops one short of the array length so the Bold flag is never written
				// as a cell. Only visible columns are written, with j counting packed positions.
				for (; z < value.Length - 1; z++) {
					if (columns[z].isVisible) {
						ExcelExporter.SetCellValue(row, j + 1, value[z] ?? "");
						if ((bool)value[9])
							row.Cells[j].CellStyle = mystyle;
						else
							row.Cells[j].CellStyle = mystyle1;
						j++;
					}
				}
			}

			// Leaves one empty row between the table and the signature block. Each numberRow - 1
			// below refers to the row just created.
			numberRow++;
			row = sheet.CreateRow(numberRow++);
			ExcelExporter.SetCellValue(row, 1, "Приложение _______________ документов");
			// The attachment line spans columns 1–8, the full table width.
			cellRMerge = new CellRangeAddress(numberRow - 1, numberRow - 1, 1, 8);
			sheet.AddMergedRegion(cellRMerge);
			numberRow++;
			row = sheet.CreateRow(numberRow++);
			ExcelExporter.SetCellValue(row, 1, "Отчет с документами принял и проверил\r\n______________________________      _____________________________     ___________________________________");
			cellRMerge = new CellRangeAddress(numberRow - 1, numberRow - 1, 1, 8);
			sheet.AddMergedRegion(cellRMerge);
			var cellStyle40 = workbook.CreateCellStyle();
			cellStyle40.VerticalAlignment = VerticalAlignment.Top;
			cellStyle40.Alignment = HorizontalAlignment.Center;
			row = sheet.CreateRow(numberRow++);
			ExcelExporter.SetCellValue(row, 2, "(должность)");
			cellRMerge = new CellRangeAddress(numberRow - 1, numberRow - 1, 2, 3);
			sheet.AddMergedRegion(cellRMerge);
			row.Cells[0].CellStyle = cellStyle40;
			ExcelExporter.SetCellValue(row, 4, "(подпись)");
			cellRMerge = new CellRangeAddress(numberRow - 1, numberRow - 1, 4, 5);
			sheet.AddMergedRegion(cellRMerge);
			row.Cells[1].CellStyle = cellStyle40;
			ExcelExporter.SetCellValue(row, 6, "(расшифровка подписи)");
			cellRMerge = new CellRangeAddress(numberRow - 1, numberRow - 1, 6, 7);
			sheet.AddMergedRegion(cellRMerge);
			row.Cells[2].CellStyle = cellStyle40;
			numberRow++;
			row = sheet.CreateRow(numberRow++);
			ExcelExporter.SetCellValue(row, 1, "Материально ответственное лицо\r\n______________________________      _____________________________     ___________________________________");
			cellRMerge = new CellRangeAddress(numberRow - 1, numberRow - 1, 1, 8);
			sheet.AddMergedRegion(cellRMerge);
			row = sheet.CreateRow(numberRow++);
			ExcelExporter.SetCellValue(row, 2, "(должность)");
			cellRMerge = new CellRangeAddress(numberRow - 1, numberRow - 1, 2, 3);
			sheet.AddMergedRegion(cellRMerge);
			row.Cells[0].CellStyle = cellStyle40;
			ExcelExporter.SetCellValue(row, 4, "(подпись)");
			cellRMerge = new CellRangeAddress(numberRow - 1, numberRow - 1, 4, 5);
			sheet.AddMergedRegion(cellRMerge);
			row.Cells[1].CellStyle = cellStyle40;
			ExcelExporter.SetCellValue(row, 6, "(расшифровка подписи)");
			cellRMerge = new CellRangeAddress(numberRow - 1, numberRow - 1, 6, 7);
			sheet.AddMergedRegion(cellRMerge);
			row.Cells[2].CellStyle = cellStyle40;
			// The returned result carries the workbook; the caller runs it, as ExportShortExcel
			// does with ExecuteAsync.
			return ExcelExporter.Export(workbook);
		}

		/// <summary>
		/// Full print of every line through the print preview. It does nothing before the first
		/// Generate.
		/// </summary>
		public async Task TruePrint()
		{
			if (Items.Value == null)
				return;

			TableSettings.SaveView(GetView());
			var document = PrepareGoodsReportDocumentForPrint(false);
			await PreviewAsync(document, DisplayName);
		}

		/// <summary>
		/// Gathers what the print document needs: the waybill settings of the selected addresses,
		/// the report lines, the period, the addresses and the visible columns.
		/// </summary>
		public GoodsReportDocument PrepareGoodsReportDocumentForPrint(bool isShortReport)
		{
			var addresses = Addresses2.Value.Where(s => s.IsSelected)
				.Select(s => s.Item).ToArray();
			// Keeps only the waybill settings that belong to one of the selected addresses.
			var settings = Settings.Value.Waybills.Where(x => addresses.Select(i => i.Id).Contains(x.BelongsToAddress.Id)).ToList();
			GoodsReportDocumentColumns[] columns = null;
			// This always reads the 'GoodsReport.Items' key, whichever layout is shown. If the key
			// is missing, the default pair's Value is null and columns stays null.
			var columnSettings = TableSettings.Persisted.Where(i => i.Key == "GoodsReport.Items").FirstOrDefault()
				.Value;
			if (columnSettings != null)
				columns = columnSettings
					.Where(i => i.IsVisible)
					.Select(c => {
						// Settings without a Code, or with one that does not parse as the enum,
						// are dropped. The remaining visible columns keep their saved order.
						if (!String.IsNullOrEmpty(c.Code) && Enum.TryParse(c.Code, out GoodsReportDocumentColumns result)) {
							return result;
						}
						return new Nullable<GoodsReportDocumentColumns>();
					})
					.Where(c => c != null)
					.Select(c => c.Value)
					.ToArray();

			// Short reports print only bold lines, the same selection as the short Excel export.
			var reportLines = Items.Value.ToArray();
			if (isShortReport)
				reportLines = Items.Value.Where(i => i.Bold).ToArray();

			return new GoodsReportDocument(settings, reportLines, Begin, End, addresses, columns);
		}

		/// <summary>
		/// Starts the print preview without awaiting it and hands the task to LogResult. It returns
		/// null in every case.
		/// </summary>
		public override PrintResult Print()
		{
			if (Items.Value == null)
				return null;

			TruePrint().LogResult();
			return null;
		}

		/// <summary>
		/// Opens the document behind the current line. It does nothing when CanShowEnter is false,
		/// which happens when there is no current line or it lacks a document type or id.
		/// </summary>
		public void ShowEnter()
		{
			if (!CanShowEnter) {
				return;
			}

			EnterItems();
		}

		public void EnterItems()
		{
			// Rechecks type and id before opening, since EnterItems can be called without going
			// through ShowEnter.
			if (!CurrentItem.Value.TypeDoc.HasValue || !CurrentItem.Value.Id.HasValue)
				return;

			var id = CurrentItem.Value.Id.Value;
			// The shell receives the document id and the document type that the query assigned to
			// the line.
			Shell.OpenDoc(id, CurrentItem.Value.TypeDoc.Value);
		}
	}
}
