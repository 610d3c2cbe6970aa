/*
 * Builds the rows of a goods movement report for a date range and a set of selected addresses,
 * with every money column split by Nds rate 0, 10 or 20. LoadData runs one raw SQL query per
 * movement kind through Dapper on the session's connection. The first reads the opening balance
 * from stock actions dated before the start. The next six read incoming kinds. Then come outgoing
 * kinds, till sales included, and each returns supplier, stock, retail and actual sums. The query
 * rows then feed in-memory totals, subtotals per document label and per document and counterparty
 * pair, and section headers, and only the Sort1, Sort2 and DocumentDate keys decide where each row
 * lands. Four of the total lines are also stored on the instance for use outside this method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;
using Dapper;
using NHibernate;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public partial class GoodsReportWithNDS : SlimScreen
	{
		/// <summary>
		/// Reads its inputs from the instance: Addresses2 for the address selection, FilterDate for
		/// which document date to filter on, and Begin and End for the period. It writes
		/// BeginGoodsReportLine, InGoodsReportLine, OutGoodsReportLine and EndGoodsReportLine as
		/// side effects. NHibernate is only used here to reach the underlying ADO connection, and
		/// every query goes through Dapper's Query&lt;T&gt;, which maps result columns onto
		/// GoodsReporWithNDSLine properties by name. The column aliases in each SQL block must
		/// therefore keep matching those property names.
		/// </summary>
		public List<GoodsReporWithNDSLine> LoadData(IStatelessSession session)
		{
			// Multiplier that turns a discount-to-retail ratio into a percentage. For example, a
			// discount of 20 on a retail sum of 200 gives 0.1 × 100 = 10.
			var Percent = 100;
			// Extra SQL conditions shared by every query except the opening balance's own date
			// condition. At most one entry is ever added, the address condition.
			var filters = new List<string>();

			// Stays empty when no address list is loaded. It is still passed as the @addresses
			// parameter to every query, but the SQL only refers to it when the address condition
			// below is added.
			var addresses = new uint[] {};

			// A null or empty address list adds no condition, so every address is reported. A
			// loaded list always restricts the report, even when nothing in it is ticked.
			if (Addresses2.Value != null && Addresses2.Value.Count > 0)
			{
				// Keeps the Id of each ticked entry, in list order. These ids are compared against
				// the a.Id column that every query joins from the addresses table.
				addresses = Addresses2.Value.Where(x=> x.IsSelected).Select(x => x.Item.Id).ToArray();
				if (addresses.Length == 0)
				{
					// A list exists but nothing is ticked, so a condition that is always false is
					// added. Each per-document query then returns no rows. The opening balance and
					// till queries aggregate without group by, so each still returns one row, with
					// null sums.
					filters.Add(" false = 1 ");
				}
				else
				{
					// Dapper expands an array parameter used with in into a list of separate
					// parameters. Three selected ids therefore become a.Id in (@addresses1,
					// @addresses2, @addresses3).
					filters.Add("a.Id in @addresses ");
				}
			}

			// The result starts with " and " so it can be appended directly after each query's own
			// where conditions. With no filters it is an empty string, and nothing is appended.
			var filter = filters.Count > 0 ? " and " + filters.Implode(" and ") : "";

			//фильтр для расчетных документов, по дате приемки
			var CalcLinePeriod = FilterDate.Value == 0 ?  
				" and w.AcceptDate >= @begin" +
				"	and w.AcceptDate < @end " : 
				" and w.DocumentDate >= @begin and w.DocumentDate < @end ";

			//фильтр для учетных документов, по дате закрытия
			var CalcLinePeriod2 = FilterDate.Value == 0 ?
				" and w.CloseDate >= @begin" +
				"	and w.CloseDate < @end " :
				" and w.Date >= @begin and w.Date < @end ";

			// Collects every query row in execution order. The two period fragments above switch
			// on FilterDate: 0 filters waybills by AcceptDate and the other documents by
			// CloseDate, while any other value uses the document dates. Every query binds end to
			// End plus one day and compares with <. An End of the 31st therefore gives an upper
			// bound of midnight on the 1st, which keeps all of the 31st.
			var goodsReportLine = new List<GoodsReporWithNDSLine>();

			// Opening balance: all stock actions dated before @begin. A TypeChange of 0 counts the
			// quantity as an addition, and any other value subtracts it. Costs and the Nds rate
			// come from the joined stock row, and the address filter works through the stock's
			// address. For a rate of 10, the net part is round(sum / 1.1, 2) and the tax is the
			// rounded gross minus that. For example, 110 splits into 100 and 10. Lines with a rate
			// other than 0, 10 or 20 show only in the unsplit totals. NULLIF turns a zero into
			// null.
			var sql =
				@"
select true as Bold,
	0 as Sort1,
	'Остаток на начало периода' as MovementType,
	'' as Document,
	null as DocumentDate,
	null as NumberDoc,
	'' as Counterparty,
	'Остаток на начало периода' as Description,

	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost), 2), 0) as SupplierSum,
	NULLIF(round(sum(case when s.Nds = 0 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end), 2), 0) as SupplierSumWithOutNDS,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end) / 1.1, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end), 2) - round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end) / 1.1, 2), 0) as SupplierSumNDS10,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end) / 1.2, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end), 2) - round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end) / 1.2, 2), 0) as SupplierSumNDS20,

	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost), 2), 0) as StockSum,
	NULLIF(round(sum(case when s.Nds = 0 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2), 0) as StockSumWithOutNDS,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.1, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2) - round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.1, 2), 0) as StockSumNDS10,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.2, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2) - round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.2, 2), 0) as StockSumNDS20,

	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost), 2), 0) as RetailSum,
	NULLIF(round(sum(case when s.Nds = 0 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.1, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2) - round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.1, 2), 0) as RetailSumNDS10,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.2, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2) - round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.2, 2), 0) as RetailSumNDS20,

	null FactSum,
	null FactSumWithOutNDS,
	null FactSumWithOutNDS10,
	null FactSumNDS10,
	null FactSumWithOutNDS20,
	null FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	null Id,
	null TypeDoc,
	null FreeSaleSum
from stockactions sa
	left join stocks s on sa.StockId = s.Id
	left join addresses a on a.id = s.AddressId
where sa.ActionDate < @begin
	" + filter + " ";

			// The opening query has no group by, so this always adds exactly one row, null sums
			// included, even when there are no stock actions. Its MovementType text is what the
			// totals loop matches below to find the opening balance. Each query's rows are added
			// only after ToList has read them fully.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
			{
				begin = Begin.Value,
				end = End.Value.AddDays(1),
				addresses
			}).ToList());

			// Incoming waybills with status 1 in the period chosen by CalcLinePeriod, one row per
			// waybill through group by w.Id. Date and number fall back to the first stock action's
			// values when the waybill lacks them. A null FromIn becomes the fixed "Без
			// контрагента" counterparty. FactSum is not computed from lines: it takes SupplierSum,
			// else UserSum, else Sum from the waybill itself, without rounding or a rate split.
			// Because stock actions are left-joined, a waybill with no actions still yields a row
			// with null sums but a FactSum.
			sql = @"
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
	NULLIF(round(sum(case when s.Nds = 0 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end), 2), 0) as SupplierSumWithOutNDS,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end) / 1.1, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end), 2) - round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end) / 1.1, 2), 0) as SupplierSumNDS10,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end) / 1.2, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end), 2) - round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.SupplierCost
			else 0 end) / 1.2, 2), 0) as SupplierSumNDS20,


	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * sa.RetailCost), 2), 0) as StockSum,
	NULLIF(round(sum(case when s.Nds = 0 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2), 0) as StockSumWithOutNDS,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.1, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2) - round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.1, 2), 0) as StockSumNDS10,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.2, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2) - round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.2, 2), 0) as StockSumNDS20,

	NULLIF(round(sum(case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * sa.RetailCost), 2), 0) as RetailSum,
	NULLIF(round(sum(case when s.Nds = 0 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.1, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2) - round(sum(case when s.Nds = 10 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.1, 2), 0) as RetailSumNDS10,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.2, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end), 2) - round(sum(case when s.Nds = 20 then
				case when sa.TypeChange = 0 then sa.Quantity else -sa.Quantity end * s.RetailCost
			else 0 end) / 1.2, 2), 0) as RetailSumNDS20,

	case
		when w.SupplierSum is not null then w.SupplierSum
		when w.UserSum is not null then w.UserSum
		else w.Sum
	end as FactSum,
	null FactSumWithOutNDS,
	null FactSumWithOutNDS10,
	null FactSumNDS10,
	null FactSumWithOutNDS20,
	null FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
	1 TypeDoc,
	null FreeSaleSum
from waybills w
	left join stockactions sa on sa.DocId = w.Id
		left join stocks s on sa.StockId = s.Id
	left join addresses a on a.id = w.AddressId
where w.status = 1
	" + CalcLinePeriod + @"
	" + filter + @"
group by w.Id";

			// Dapper binds begin and end, which the period fragment refers to, and addresses,
			// which the filter may refer to.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
			{
				begin = Begin.Value,
				end = End.Value.AddDays(1),
				addresses
			}).ToList());
			
			// Revaluations whose retail total went up, status 1, one row per document. Each line
			// contributes (new retail − old retail) × quantity. For example, a price raised from
			// 50 to 55 on 4 units adds 20. Supplier columns are plain 0, not null, since a
			// revaluation leaves supplier cost alone. The {3} in the interpolated string writes
			// the literal TypeDoc 3 into the SQL, and the period uses CalcLinePeriod2.
			sql = $@"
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
	0 as SupplierSumWithOutNDS,
	0 as SupplierSumWithOutNDS10,
	0 as SupplierSumNDS10,
	0 as SupplierSumWithOutNDS20,
	0 as SupplierSumNDS20,

	NULLIF(round(sum((l.RetailCost - l.SrcRetailCost) * l.Quantity), 2), 0) as StockSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then (l.RetailCost - l.SrcRetailCost) * l.Quantity  else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.1  else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.RetailCost - l.SrcRetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.1  else 0 end)
			, 2), 0) as StockSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.2  else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.RetailCost - l.SrcRetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.2  else 0 end)
			, 2), 0) as StockSumNDS20,

	NULLIF(round(sum((l.RetailCost - l.SrcRetailCost) * l.Quantity), 2), 0) as RetailSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then (l.RetailCost - l.SrcRetailCost) * l.Quantity  else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.1  else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.RetailCost - l.SrcRetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.1  else 0 end)
			, 2), 0) as RetailSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.2  else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.RetailCost - l.SrcRetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.2  else 0 end)
			, 2), 0) as RetailSumNDS20,
	

	NULLIF(round(sum((l.RetailCost - l.SrcRetailCost) * l.Quantity), 2), 0) as FactSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then (l.RetailCost - l.SrcRetailCost) * l.Quantity  else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.1  else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.RetailCost - l.SrcRetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.1  else 0 end)
			, 2), 0) as FactSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.2  else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.RetailCost - l.SrcRetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then (l.RetailCost - l.SrcRetailCost) * l.Quantity / 1.2  else 0 end)
			, 2), 0) as FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
	{3} TypeDoc,
	null FreeSaleSum
from ReassessmentDocs w
	left join addresses a on a.id = w.AddressId
	left join ReassessmentLines l on l.DocID = w.id
where w.Status = 1
	and w.SrcRetailSum < w.RetailSum
	{CalcLinePeriod2}
	{filter}
group by w.Date, w.NumberDoc, w.Id";
			// Revaluation rows carry Sort1 2, so they sit after waybills in the incoming section.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
			{
				begin = Begin.Value,
				end = End.Value.AddDays(1),
				addresses
			}).ToList());
			
			// Inventory documents with status 1 add their counted lines at full value: supplier
			// cost × quantity and retail cost × quantity. The retail figures also fill the Stock
			// and Fact columns. TypeDoc is 2, and rows are grouped per document.
			sql = $@"
select
	false Bold,
	3 as Sort1,
	'Приход' MovementType,
	'Инвентаризация' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	null Counterparty,
	null as Description,

	NULLIF(round(sum(l.SupplierCost * l.Quantity), 2), 0) as SupplierSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.SupplierCost * l.Quantity  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as SupplierSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as SupplierSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as StockSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as StockSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as StockSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as RetailSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as RetailSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as RetailSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as FactSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as FactSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
	{2} TypeDoc,
	null FreeSaleSum
from InventoryDocs w
	left join addresses a on a.id = w.AddressId
	left join InventoryLines l on l.DocId = w.Id
where w.Status = 1
	{CalcLinePeriod2}
	{filter}
group by w.Date, w.NumberDoc, w.Id";
			// Adds the inventory rows, which carry Sort1 3.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
						{
							begin = Begin.Value,
							end = End.Value.AddDays(1),
							addresses
						}).ToList());

			// Inventory2 surpluses: only lines where the counted quantity exceeds the booked one,
			// valued at the difference. For example, 7 counted against 5 booked at retail 10 adds
			// 20. The line condition sits in where, so a document with no surplus line returns no
			// row here. Its shortages appear in the outgoing Inventory2 query, which takes the
			// complementary lines. The label has a trailing space, and the subtotal pass groups by
			// this exact text.
			sql = $@"
select
	false Bold,
	4 as Sort1,
	'Приход' MovementType, 'Инвентаризация 2 ' as Document,
	w.Date DocumentDate, w.NumberDoc, null Counterparty,
	null as Description,

	NULLIF(round(sum(l.SupplierCost * (l.FactQuantity - l.Quantity)), 2), 0) as SupplierSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.SupplierCost * (l.FactQuantity - l.Quantity)  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.SupplierCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
			, 2), 0) as SupplierSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.SupplierCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
			, 2), 0) as SupplierSumNDS20,

	NULLIF(round(sum(l.RetailCost * (l.FactQuantity - l.Quantity)), 2), 0) as StockSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * (l.FactQuantity - l.Quantity)  else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
			, 2), 0) as StockSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
			, 2), 0) as StockSumNDS20,

	NULLIF(round(sum(l.RetailCost * (l.FactQuantity - l.Quantity)), 2), 0) as RetailSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * (l.FactQuantity - l.Quantity)  else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
			, 2), 0) as RetailSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
			, 2), 0) as RetailSumNDS20,

	NULLIF(round(sum(l.RetailCost * (l.FactQuantity - l.Quantity)), 2), 0) as FactSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * (l.FactQuantity - l.Quantity)  else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
			, 2), 0) as FactSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
			, 2), 0) as FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
 	{8} TypeDoc,
	null FreeSaleSum
from Inventory2Docs w
	left join addresses a on a.id = w.AddressId
	left join Inventory2Lines l on l.DocId = w.Id
where w.Status = 1
	and (l.FactQuantity - l.Quantity) > 0
	{CalcLinePeriod2}
	{filter}
group by w.Date, w.NumberDoc, w.Id";
			// Adds the Inventory2 surplus rows, which carry Sort1 4.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
											{
												begin = Begin.Value,
												end = End.Value.AddDays(1),
												addresses
											}).ToList());
			
			// Incoming transfers: only status 2 documents. The addresses alias a is joined on the
			// destination, so the address filter picks transfers into the selected addresses. The
			// source address name becomes the counterparty. The same document can also be read by
			// the outgoing transfer query, whose filter applies to the source. A transfer between
			// two selected addresses is therefore counted on both sides.
			sql = $@"
select
	false Bold,
	5 as Sort1,
	'Приход' MovementType, 'Накладная перемещение ' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	aa.Name Counterparty,
	null as Description,

	NULLIF(round(sum(l.SupplierCost * l.Quantity), 2), 0) as SupplierSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.SupplierCost * l.Quantity  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as SupplierSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as SupplierSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as StockSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as StockSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as StockSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as RetailSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as RetailSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as RetailSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as FactSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as FactSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
 	{6} TypeDoc,
	null FreeSaleSum
from DisplacementDocs w
	left join addresses a on a.Id = w.DstAddressId
	left join addresses aa on aa.id = w.AddressId
	left join DisplacementLines l on l.DocId = w.Id
where w.Status = 2
	{CalcLinePeriod2}
	{filter}
group by w.Date, w.NumberDoc, w.Id";

			// Adds the incoming transfer rows, which carry Sort1 5.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
												{
													begin = Begin.Value,
													end = End.Value.AddDays(1),
													addresses
												}).ToList());
			
			// Unpacking documents with status 2, counting only lines whose retail cost rose over
			// the source item. Each per-unit difference is rounded to 2 decimals before
			// multiplying by quantity. For example, 3.40 − 3.333 rounds to 0.07, and 10 units give
			// 0.70 rather than 0.67. The supplier columns use the same rounded-difference rule on
			// supplier costs. Lines without a rise are removed by the where, so a document with
			// none of them returns no row.
			sql = $@"
select
	false Bold,
	6 as Sort1,
	'Приход' MovementType, 'Распаковка ' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	null Counterparty,
	null as Description,

	NULLIF(round(sum(round(l.SupplierCost - l.SrcSupplierCost, 2) * l.Quantity), 2), 0) as SupplierSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then round(l.SupplierCost - l.SrcSupplierCost, 2) * l.Quantity  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then round(l.SupplierCost - l.SrcSupplierCost, 2) * l.Quantity / 1.1  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then round(l.SupplierCost - l.SrcSupplierCost, 2) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then round(l.SupplierCost - l.SrcSupplierCost, 2) * l.Quantity / 1.1  else 0 end)
			, 2), 0) as SupplierSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then round(l.SupplierCost - l.SrcSupplierCost, 2) * l.Quantity / 1.2  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then round(l.SupplierCost - l.SrcSupplierCost, 2) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then round(l.SupplierCost - l.SrcSupplierCost, 2) * l.Quantity / 1.2  else 0 end)
			, 2), 0) as SupplierSumNDS20,

	NULLIF(round(sum(round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity), 2), 0) as StockSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity  else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.1  else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.1  else 0 end)
			, 2), 0) as StockSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.2  else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.2  else 0 end)
			, 2), 0) as StockSumNDS20,

	NULLIF(round(sum(round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity), 2), 0) as RetailSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity  else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.1  else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.1  else 0 end)
			, 2), 0) as RetailSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.2  else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.2  else 0 end)
			, 2), 0) as RetailSumNDS20,

	NULLIF(round(sum(round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity), 2), 0) as FactSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity  else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.1  else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.1  else 0 end)
			, 2), 0) as FactSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.2  else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then round(l.RetailCost - l.SrcRetailCost, 2) * l.Quantity / 1.2  else 0 end)
			, 2), 0) as FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
 	{10} TypeDoc,
	null FreeSaleSum
from UnpackingDocs w
	left join addresses a on a.Id = w.AddressId
		left join UnpackingLines l on l.DocId = w.Id
where w.Status = 2
	and l.SrcRetailCost < l.RetailCost
	{CalcLinePeriod2}
	{filter}
group by w.Date, w.NumberDoc, w.Id";
			// Adds the unpacking rows, which carry Sort1 6, the last incoming kind.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
													{
														begin = Begin.Value,
														end = End.Value.AddDays(1),
														addresses
													}).ToList());
			
			// Outgoing side of revaluations: status 1 documents whose old retail total is greater
			// than or equal to the new one. This is the exact complement of the incoming
			// revaluation condition, so each revaluation lands on one side only, and an unchanged
			// total counts as outgoing. Differences are old minus new, so a cut from 55 to 50 on 4
			// units gives a positive 20. The subtotal loop groups by the exact Document text, so
			// this label decides whether it shares a subtotal with the incoming revaluations.
			sql = $@"
select
	false Bold,
	11 as Sort1,
	'Расход' MovementType,
	'Переоценкa' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	null Counterparty,
	null as Description,

	0 as SupplierSum,
	0 as SupplierSumWithOutNDS,
	0 as SupplierSumWithOutNDS10,
	0 as SupplierSumNDS10,
	0 as SupplierSumWithOutNDS20,
	0 as SupplierSumNDS20,

	NULLIF(round(sum((l.SrcRetailCost - l.RetailCost) * l.Quantity), 2), 0) as StockSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then (l.SrcRetailCost - l.RetailCost) * l.Quantity  else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.1  else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.SrcRetailCost - l.RetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.1  else 0 end)
			, 2), 0) as StockSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.2  else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.SrcRetailCost - l.RetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.2  else 0 end)
			, 2), 0) as StockSumNDS20,

	NULLIF(round(sum((l.SrcRetailCost - l.RetailCost) * l.Quantity), 2), 0) as RetailSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then (l.SrcRetailCost - l.RetailCost) * l.Quantity  else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.1  else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.SrcRetailCost - l.RetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.1  else 0 end)
			, 2), 0) as RetailSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.2  else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.SrcRetailCost - l.RetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.2  else 0 end)
			, 2), 0) as RetailSumNDS20,


	NULLIF(round(sum((l.SrcRetailCost - l.RetailCost) * l.Quantity), 2), 0) as FactSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then (l.SrcRetailCost - l.RetailCost) * l.Quantity  else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.1  else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then (l.SrcRetailCost - l.RetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.1  else 0 end)
			, 2), 0) as FactSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.2  else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then (l.SrcRetailCost - l.RetailCost) * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then (l.SrcRetailCost - l.RetailCost) * l.Quantity / 1.2  else 0 end)
			, 2), 0) as FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
	{3} TypeDoc,
	null FreeSaleSum
from ReassessmentDocs w
	left join addresses a on a.id = w.AddressId
	left join ReassessmentLines l on l.DocID = w.id
where w.Status = 1
	and w.SrcRetailSum >= w.RetailSum
	{CalcLinePeriod2}
	{filter}
group by w.Date, w.NumberDoc, w.Id";
			// Outgoing revaluation rows carry Sort1 11, the first bucket after the combined total
			// and the outgoing header in bucket 10.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
								{
									begin = Begin.Value,
									end = End.Value.AddDays(1),
									addresses
								}).ToList());
			
			// Write-offs with status 1, valued at full supplier and retail cost × quantity, with
			// the retail figures repeated as Fact. TypeDoc is 4 and Sort1 is 12.
			sql = $@"
select
	false Bold, 12 as Sort1,
	'Расход' MovementType,
	'Списание' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	null Counterparty,
	null as Description,

	NULLIF(round(sum(l.SupplierCost * l.Quantity), 2), 0) as SupplierSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.SupplierCost * l.Quantity  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as SupplierSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as SupplierSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as StockSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as StockSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as StockSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as RetailSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as RetailSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as RetailSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as FactSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as FactSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
 	{4} TypeDoc,
	null FreeSaleSum
from WriteoffDocs w
	left join addresses a on a.id = w.AddressId
	left join WriteoffLines l on l.DocId = w.Id
where w.Status = 1
	{CalcLinePeriod2}
	{filter}
group by w.Date, w.NumberDoc, w.Id";
			// Adds the write-off rows.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
											{
												begin = Begin.Value,
												end = End.Value.AddDays(1),
												addresses
											}).ToList());
			
			// Returns to suppliers with status 1. The counterparty is the linked supplier's
			// FullName, or UserSupplierName when no supplier row matches. Here the alias s names
			// the Suppliers table, not stocks as in the opening query. TypeDoc is 5 and Sort1 is
			// 13.
			sql = $@"
select
	false Bold, 13 as Sort1, 'Расход' MovementType,
	'Возврат поставщику' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	ifnull(s.FullName, UserSupplierName) Counterparty,
	null as Description,

	NULLIF(round(sum(l.SupplierCost * l.Quantity), 2), 0) as SupplierSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.SupplierCost * l.Quantity  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as SupplierSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as SupplierSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as StockSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as StockSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as StockSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as RetailSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as RetailSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as RetailSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as FactSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as FactSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
	{5} TypeDoc,
	null FreeSaleSum
from ReturnDocs w
	left join addresses a on a.id = w.AddressId
	left join Suppliers s on s.Id = w.SupplierId
	left join ReturnLines l on l.DocId = w.Id
where w.Status = 1
	{CalcLinePeriod2}
	{filter}
group by w.Date, w.NumberDoc, w.Id";
			// Adds the supplier return rows.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
			{
				begin = Begin.Value,
				end = End.Value.AddDays(1),
				addresses
			}).ToList());
			
			// Outgoing transfers accept status 1 or 2, unlike the incoming query's status 2 alone.
			// The aliases are swapped: a is the source address, so the filter picks transfers out
			// of the selected addresses, and aa is the destination, whose name becomes the
			// counterparty. The label has no trailing space, unlike the incoming transfer label.
			// Per-document subtotals therefore keep the two sides apart.
			sql = $@"
select
	false Bold, 15 as Sort1, 'Расход' MovementType, 'Накладная перемещение' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	aa.Name Counterparty,
	null as Description,

	NULLIF(round(sum(l.SupplierCost * l.Quantity), 2), 0) as SupplierSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.SupplierCost * l.Quantity  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as SupplierSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as SupplierSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as StockSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as StockSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as StockSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as RetailSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as RetailSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as RetailSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as FactSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as FactSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
 	{6} TypeDoc,
	null FreeSaleSum
from DisplacementDocs w
	left join addresses aa on aa.Id = w.DstAddressId
	left join addresses a on a.id = w.AddressId
	left join DisplacementLines l on l.DocId = w.Id
where w.Status in (1, 2)
	{CalcLinePeriod2}
	{filter}
group by w.Date, w.NumberDoc, w.Id";
			// Adds the outgoing transfer rows, which carry Sort1 15.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
													{
														begin = Begin.Value,
														end = End.Value.AddDays(1),
														addresses
													}).ToList());

			
			// Inventory2 shortages: lines where the counted quantity is below or equal to the
			// booked one. Every sum is negated so a shortage reads as a positive outflow. For
			// example, 3 counted against 5 booked at retail 10 gives −20, reported as 20. Lines
			// with no difference add 0 but keep the document in the result. If all of a document's
			// lines are equal, NULLIF leaves its sums null.
			sql = $@"

select
	false Bold,
	14 as Sort1, 'Расход' MovementType, 'Инвентаризация 2' as Document,
	w.Date DocumentDate, w.NumberDoc, null Counterparty,
	null as Description,

	NULLIF(-round(sum(l.SupplierCost * (l.FactQuantity - l.Quantity)), 2), 0) as SupplierSum,
	NULLIF(-round(
			sum(case when l.Nds = 0 then l.SupplierCost * (l.FactQuantity - l.Quantity)  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS,
	NULLIF(-round(
			sum(case when l.Nds = 10 then l.SupplierCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(-(round(
			sum(case when l.Nds = 10 then l.SupplierCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.SupplierCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
			, 2)), 0) as SupplierSumNDS10,
	NULLIF(-round(
			sum(case when l.Nds = 20 then l.SupplierCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(-(round(
			sum(case when l.Nds = 20 then l.SupplierCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.SupplierCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
			, 2)), 0) as SupplierSumNDS20,

	NULLIF(-round(sum(l.RetailCost * (l.FactQuantity - l.Quantity)), 2), 0) as StockSum,
	NULLIF(-round(
			sum(case when l.Nds = 0 then l.RetailCost * (l.FactQuantity - l.Quantity)  else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(-round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(-(round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
			, 2)), 0) as StockSumNDS10,
	NULLIF(-round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(-(round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
			, 2)), 0) as StockSumNDS20,

	NULLIF(-round(sum(l.RetailCost * (l.FactQuantity - l.Quantity)), 2), 0) as RetailSum,
	NULLIF(-round(
			sum(case when l.Nds = 0 then l.RetailCost * (l.FactQuantity - l.Quantity)  else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(-round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(-(round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
			, 2)), 0) as RetailSumNDS10,
	NULLIF(-round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(-(round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
			, 2)), 0) as RetailSumNDS20,

	NULLIF(-round(sum(l.RetailCost * (l.FactQuantity - l.Quantity)), 2), 0) as FactSum,
	NULLIF(-round(
			sum(case when l.Nds = 0 then l.RetailCost * (l.FactQuantity - l.Quantity)  else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(-round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(-(round(
			sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.1  else 0 end)
			, 2)), 0) as FactSumNDS10,
	NULLIF(-round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(-(round(
			sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * (l.FactQuantity - l.Quantity) / 1.2  else 0 end)
			, 2)), 0) as FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
 	{8} TypeDoc,
	null FreeSaleSum
from Inventory2Docs w
	left join addresses a on a.id = w.AddressId
	left join Inventory2Lines l on l.DocId = w.Id
where w.Status = 1
	and ((l.FactQuantity - l.Quantity) < 0 or (l.FactQuantity - l.Quantity) = 0)
	{CalcLinePeriod2}
	{filter}
group by w.Date, w.NumberDoc, w.Id";
			// Adds the Inventory2 shortage rows, which carry Sort1 14.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
													{
														begin = Begin.Value,
														end = End.Value.AddDays(1),
														addresses
													}).ToList());

			//Продажи по кассе
			sql = $@"

select
	false Bold,
	17 as Sort1,
	'Расход' MovementType,
	'Кассовый отчет' as Document,
	null as DocumentDate,
	null as NumberDoc,
	null as Counterparty,
	'   Продажи по кассе' as Description,
	NULLIF(round(sum(l.SupplierCost * l.Quantity
		* case when c.CheckType = 1 then -1 else 1 end), 2), 0) as SupplierSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.SupplierCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as SupplierSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1
				* case when c.CheckType = 1 then -1 else 1 end else 0 end)
			, 2), 0) as SupplierSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2
				* case when c.CheckType = 1 then -1 else 1 end  else 0 end)
			, 2), 0) as SupplierSumNDS20,

	NULLIF(round(sum(case when l.GuidStockId is not null then l.RetailCost * l.Quantity
		* case when c.CheckType = 1 then -1 else 1 end else 0 end), 2), 0) as StockSum,
	NULLIF(round(
			sum(case when l.GuidStockId is not null and l.Nds = 0 then l.RetailCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(round(
			sum(case when l.GuidStockId is not null and l.Nds = 10 then l.RetailCost * l.Quantity / 1.1
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.GuidStockId is not null and l.Nds = 10 then l.RetailCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) - round(
				sum(case when l.GuidStockId is not null and l.Nds = 10 then l.RetailCost * l.Quantity / 1.1
				* case when c.CheckType = 1 then -1 else 1 end else 0 end)
			, 2), 0) as StockSumNDS10,
	NULLIF(round(
			sum(case when l.GuidStockId is not null and l.Nds = 20 then l.RetailCost * l.Quantity / 1.2
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.GuidStockId is not null and l.Nds = 20 then l.RetailCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) - round(
				sum(case when l.GuidStockId is not null and l.Nds = 20 then l.RetailCost * l.Quantity / 1.2
				* case when c.CheckType = 1 then -1 else 1 end else 0 end)
			, 2), 0) as StockSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end), 2), 0) as RetailSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1
				* case when c.CheckType = 1 then -1 else 1 end else 0 end)
			, 2), 0) as RetailSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2
				* case when c.CheckType = 1 then -1 else 1 end else 0 end)
			, 2), 0) as RetailSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end), 2)
		-round(sum((l.RetailCost * l.Quantity
			- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity)
			* case when c.CheckType = 1 then -1 else 1 end), 2), 0) as FactSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2)
		- round(
			sum(case when l.Nds = 0 then (l.RetailCost * l.Quantity
			 - (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity)
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2)
		- round(
			sum(case when l.Nds = 10 then (l.RetailCost * l.Quantity
			- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity) / 1.1
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1
				* case when c.CheckType = 1 then -1 else 1 end else 0 end)
			, 2)
	- round(
			sum(case when l.Nds = 10 then (l.RetailCost * l.Quantity
			- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity)
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) + round(
				sum(case when l.Nds = 10 then (l.RetailCost * l.Quantity
				- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity) / 1.1
				* case when c.CheckType = 1 then -1 else 1 end else 0 end)
			, 2), 0) as FactSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2)
	- round(
			sum(case when l.Nds = 20 then (l.RetailCost * l.Quantity
			- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity) / 1.2
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2
				* case when c.CheckType = 1 then -1 else 1 end else 0 end)
			, 2)
	- round(
			sum(case when l.Nds = 20 then (l.RetailCost * l.Quantity
			- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity)
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) + round(
				sum(case when l.Nds = 20 then (l.RetailCost * l.Quantity
				- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity) / 1.2
				* case when c.CheckType = 1 then -1 else 1 end else 0 end)
			, 2), 0) as FactSumNDS20,

	round(sum(case when c.CheckType = 1 then -1 else 1 end * ifnull(l.RetailCost - l.Price, 0) * l.Quantity) / sum(case when c.CheckType = 1 then -1 else 1 end * ifnull(l.RetailCost, 0) * l.Quantity) * 100, 2) as DiscontPercent,

	round(sum((l.RetailCost * l.Quantity
			- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity)
			* case when c.CheckType = 1 then -1 else 1 end), 2) as Discont,
	round(
			sum(case when l.Nds = 0 then (l.RetailCost * l.Quantity
			 - (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity)
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) as DiscontWithOutNDS,
	round(
			sum(case when l.Nds = 10 then (l.RetailCost * l.Quantity
			- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity) / 1.1
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) as DiscontWithOutNDS10,
	round(
			sum(case when l.Nds = 10 then (l.RetailCost * l.Quantity
			- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity)
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then (l.RetailCost * l.Quantity
				- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity) / 1.1
				* case when c.CheckType = 1 then -1 else 1 end else 0 end)
			, 2) as DiscontNDS10,
	round(
			sum(case when l.Nds = 20 then (l.RetailCost * l.Quantity
			- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity) / 1.2
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) as DiscontWithOutNDS20,
	round(
			sum(case when l.Nds = 20 then (l.RetailCost * l.Quantity
			- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity)
			* case when c.CheckType = 1 then -1 else 1 end else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then (l.RetailCost * l.Quantity
				- (case when l.Price is not null then l.Price else l.RetailCost end) * l.Quantity) / 1.2
				* case when c.CheckType = 1 then -1 else 1 end else 0 end)
			, 2) as DiscontNDS20,

	null as Id,
	{12} TypeDoc,
	sum(case when l.GuidStockId is null then case when c.CheckType = 1 then -1 else 1 end * l.Price * l.Quantity else 0 end) as FreeSaleSum
from Checks c
	join addresses a on a.Id = c.AddressId
	join CheckLines l on l.DocId = c.Id
where c.accounting_date >= @begin
	and c.accounting_date < @end
	and c.status = 0
	{filter}";

			// Till sales come from checks in status 0, and the period always uses the accounting
			// date, whatever FilterDate says. A check with CheckType 1 reverses the sign, so
			// returns reduce every sum. The query has no group by and returns one summary row,
			// even when there are no checks; the sums are then null. Its Document is "Кассовый отчет",
			// which gets the discount subtotals and the printed proceeds. The discount per line is
			// (RetailCost - Price) * quantity, and a null Price means no discount. FactSum is the
			// retail sum minus the discount. For example, retail 100, price 90 and 2 units give a
			// discount of 20 and a fact sum of 180. DiscontPercent divides the discount by the
			// retail sum; MySQL returns null when that denominator is 0. StockSum counts only
			// lines tied to a stock item. FreeSaleSum counts, at the selling price, only lines
			// without one. The inner join drops checks whose address is not found.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
																		{
																			begin = Begin.Value,
																			end = End.Value.AddDays(1),
																			addresses
																		}).ToList());

			// Shipping documents with status 1. Addresses use an inner join, so a document whose
			// address is missing is dropped. RetailSum values lines at retail cost, while FactSum
			// uses each line's Price, the amount actually charged. For example, 5 units at retail
			// 100 sold at 90 give a RetailSum of 500 and a FactSum of 450. TypeDoc comes from the
			// document's own DocType column instead of a constant. The buyer company's name is the
			// counterparty.
			sql =	$@"
select
	false Bold, 16 as Sort1,
	'Расход' MovementType,
	'Расходная накладная' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	c.Name Counterparty,
	null as Description,

	NULLIF(round(sum(l.SupplierCost * l.Quantity), 2), 0) as SupplierSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.SupplierCost * l.Quantity  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.SupplierCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as SupplierSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as SupplierSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.SupplierCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as SupplierSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as StockSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as StockSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as StockSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as StockSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as StockSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as StockSumNDS20,

	NULLIF(round(sum(l.RetailCost * l.Quantity), 2), 0) as RetailSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.RetailCost * l.Quantity  else 0 end)
		, 2), 0) as RetailSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
		, 2), 0) as RetailSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.RetailCost * l.Quantity / 1.1  else 0 end)
			, 2), 0) as RetailSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
		, 2), 0) as RetailSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.RetailCost * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.RetailCost * l.Quantity / 1.2  else 0 end)
			, 2), 0) as RetailSumNDS20,

	NULLIF(round(sum(l.Price * l.Quantity), 2), 0) as FactSum,
	NULLIF(round(
			sum(case when l.Nds = 0 then l.Price * l.Quantity  else 0 end)
		, 2), 0) as FactSumWithOutNDS,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.Price * l.Quantity / 1.1  else 0 end)
		, 2), 0) as FactSumWithOutNDS10,
	NULLIF(round(
			sum(case when l.Nds = 10 then l.Price * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 10 then l.Price * l.Quantity / 1.1  else 0 end)
			, 2), 0) as FactSumNDS10,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.Price * l.Quantity / 1.2  else 0 end)
		, 2), 0) as FactSumWithOutNDS20,
	NULLIF(round(
			sum(case when l.Nds = 20 then l.Price * l.Quantity  else 0 end)
		, 2) - round(
				sum(case when l.Nds = 20 then l.Price * l.Quantity / 1.2  else 0 end)
			, 2), 0) as FactSumNDS20,

	null DiscontPercent,

	null Discont,
	null DiscontWithOutNDS,
	null DiscontWithOutNDS10,
	null DiscontNDS10,
	null DiscontWithOutNDS20,
	null DiscontNDS20,

	w.Id,
	w.DocType,
	null FreeSaleSum
from ShippingDocs w
	join addresses a on a.Id = w.AddressId
	left join ShippingLines l on l.DocId = w.Id
	left join companies c on w.ShipToId = c.Id
where w.Status = 1
	{CalcLinePeriod2}
	{filter}
group by w.Date, w.NumberDoc, w.Id";

			// Adds the shipping rows, which carry Sort1 16. All query rows are now in the list;
			// everything after this point is computed in memory.
			goodsReportLine.AddRange(session.Connection.Query<GoodsReporWithNDSLine>(sql, new
																	{
																		begin = Begin.Value,
																		end = End.Value.AddDays(1),
																		addresses
																	}).ToList());

			// Distinct non-empty Document labels in first-seen order, one per-document subtotal
			// each. The opening row's empty label is left out.
			var Documents = new List<string>();
			// Maps the concatenation of document label and counterparty to the counterparty, one
			// entry per pair. Each entry later produces a counterparty subtotal and header inside
			// its document kind's section.
			var Suppliers = new Dictionary<string, string>();

			// Incoming total. Sort1 9 places it after every incoming kind (buckets 1 to 6) and
			// before the combined total in bucket 10. Its sums start unset, and the loop below
			// turns each into a number the first time an incoming row is added. With no incoming
			// rows at all, they stay null.
			InGoodsReportLine = new GoodsReporWithNDSLine()
			{
				Bold = true,
				Sort1 = 9,
				Sort2 = 0,
				MovementType = "",
				Counterparty = "",
				Document = "",
				Description = "Итого по приходу " };

			// Outgoing total. Sort1 20 places it after every outgoing kind, buckets 11 to 17, and
			// before the closing balance in bucket 40.
			OutGoodsReportLine = new GoodsReporWithNDSLine()
			{
				Bold = true,
				Sort1 = 20,
				Sort2 = 0,
				MovementType = "",
				Counterparty = "",
				Document = "",
				Description = "Итого по расходу " };

			// A single pass over the query rows only. The generated totals are added after it, so
			// they cannot count themselves.
			foreach (var i in goodsReportLine)
			{
				// Rows with a null or empty Document, such as the opening balance, get no
				// per-document subtotal.
				if (!Documents.Contains(i.Document) && !string.IsNullOrEmpty(i.Document))
				{
					Documents.Add(i.Document);
				}
				// The till summary row has a null counterparty and so gets no counterparty
				// subtotal. Waybills without a FromIn do get one, under "Без контрагента".
				if (!string.IsNullOrEmpty(i.Counterparty))
				{
					// When the key is already present, its value is this same counterparty, so
					// both tests are false and the row is skipped. Each document and counterparty
					// pair is therefore added once.
					if ((!Suppliers.Keys.Contains(i.Document + i.Counterparty)) || (!Suppliers.Values.Contains(i.Counterparty)))
					{
						Suppliers.Add(i.Document + i.Counterparty, i.Counterparty);
					}
				}
				// The opening query always returns exactly one row, so this assignment happens on
				// every call. The combined and closing totals below read this field without a null
				// check, so they rely on it.
				if (i.MovementType == "Остаток на начало периода")
				{
					BeginGoodsReportLine = i;
				}
				// Matching is on the exact MovementType text the queries return. A row whose text
				// differed would be left out of both the incoming and the outgoing totals.
				if (i.MovementType == "Приход")
				{
					// Each column treats a null on either side as 0. A query column that NULLIF
					// turned into null therefore adds nothing, instead of making the total null.
					InGoodsReportLine.SupplierSum = (InGoodsReportLine.SupplierSum ?? 0) + (i.SupplierSum ?? 0);
					InGoodsReportLine.SupplierSumWithOutNDS = (InGoodsReportLine.SupplierSumWithOutNDS ?? 0) + (i.SupplierSumWithOutNDS ?? 0);
					InGoodsReportLine.SupplierSumWithOutNDS10 = (InGoodsReportLine.SupplierSumWithOutNDS10 ?? 0) + (i.SupplierSumWithOutNDS10 ?? 0);
					InGoodsReportLine.SupplierSumNDS10 = (InGoodsReportLine.SupplierSumNDS10 ?? 0) + (i.SupplierSumNDS10 ?? 0);
					InGoodsReportLine.SupplierSumWithOutNDS20 = (InGoodsReportLine.SupplierSumWithOutNDS20 ?? 0) + (i.SupplierSumWithOutNDS20 ?? 0);
					InGoodsReportLine.SupplierSumNDS20 = (InGoodsReportLine.SupplierSumNDS20 ?? 0) + (i.SupplierSumNDS20 ?? 0);
					InGoodsReportLine.StockSum = (InGoodsReportLine.StockSum ?? 0) + (i.StockSum ?? 0);
					InGoodsReportLine.StockSumWithOutNDS = (InGoodsReportLine.StockSumWithOutNDS ?? 0) + (i.StockSumWithOutNDS ?? 0);
					InGoodsReportLine.StockSumWithOutNDS10 = (InGoodsReportLine.StockSumWithOutNDS10 ?? 0) + (i.StockSumWithOutNDS10 ?? 0);
					InGoodsReportLine.StockSumNDS10 = (InGoodsReportLine.StockSumNDS10 ?? 0) + (i.StockSumNDS10 ?? 0);
					InGoodsReportLine.StockSumWithOutNDS20 = (InGoodsReportLine.StockSumWithOutNDS20 ?? 0) + (i.StockSumWithOutNDS20 ?? 0);
					InGoodsReportLine.StockSumNDS20 = (InGoodsReportLine.StockSumNDS20 ?? 0) + (i.StockSumNDS20 ?? 0);
					InGoodsReportLine.RetailSum = (InGoodsReportLine.RetailSum ?? 0) + (i.RetailSum ?? 0);
					InGoodsReportLine.RetailSumWithOutNDS = (InGoodsReportLine.RetailSumWithOutNDS ?? 0) + (i.RetailSumWithOutNDS ?? 0);
					InGoodsReportLine.RetailSumWithOutNDS10 = (InGoodsReportLine.RetailSumWithOutNDS10 ?? 0) + (i.RetailSumWithOutNDS10 ?? 0);
					InGoodsReportLine.RetailSumNDS10 = (InGoodsReportLine.RetailSumNDS10 ?? 0) + (i.RetailSumNDS10 ?? 0);
					InGoodsReportLine.RetailSumWithOutNDS20 = (InGoodsReportLine.RetailSumWithOutNDS20 ?? 0) + (i.RetailSumWithOutNDS20 ?? 0);
					InGoodsReportLine.RetailSumNDS20 = (InGoodsReportLine.RetailSumNDS20 ?? 0) + (i.RetailSumNDS20 ?? 0);
					InGoodsReportLine.FactSum = (InGoodsReportLine.FactSum ?? 0) + (i.FactSum ?? 0);
					InGoodsReportLine.FactSumWithOutNDS = (InGoodsReportLine.FactSumWithOutNDS ?? 0) + (i.FactSumWithOutNDS ?? 0);
					InGoodsReportLine.FactSumWithOutNDS10 = (InGoodsReportLine.FactSumWithOutNDS10 ?? 0) + (i.FactSumWithOutNDS10 ?? 0);
					InGoodsReportLine.FactSumNDS10 = (InGoodsReportLine.FactSumNDS10 ?? 0) + (i.FactSumNDS10 ?? 0);
					InGoodsReportLine.FactSumWithOutNDS20 = (InGoodsReportLine.FactSumWithOutNDS20 ?? 0) + (i.FactSumWithOutNDS20 ?? 0);
					InGoodsReportLine.FactSumNDS20 = (InGoodsReportLine.FactSumNDS20 ?? 0) + (i.FactSumNDS20 ?? 0);
					
				}
				// Outgoing rows, the till summary included, are accumulated column by column in
				// the same null-as-zero way. The till row's sign-adjusted sums mean returns
				// through the till have already lowered these values.
				if (i.MovementType == "Расход")
				{
					OutGoodsReportLine.SupplierSum = (OutGoodsReportLine.SupplierSum ?? 0) + (i.SupplierSum ?? 0);
					OutGoodsReportLine.SupplierSumWithOutNDS = (OutGoodsReportLine.SupplierSumWithOutNDS ?? 0) + (i.SupplierSumWithOutNDS ?? 0);
					OutGoodsReportLine.SupplierSumWithOutNDS10 = (OutGoodsReportLine.SupplierSumWithOutNDS10 ?? 0) + (i.SupplierSumWithOutNDS10 ?? 0);
					OutGoodsReportLine.SupplierSumNDS10 = (OutGoodsReportLine.SupplierSumNDS10 ?? 0) + (i.SupplierSumNDS10 ?? 0);
					OutGoodsReportLine.SupplierSumWithOutNDS20 = (OutGoodsReportLine.SupplierSumWithOutNDS20 ?? 0) + (i.SupplierSumWithOutNDS20 ?? 0);
					OutGoodsReportLine.SupplierSumNDS20 = (OutGoodsReportLine.SupplierSumNDS20 ?? 0) + (i.SupplierSumNDS20 ?? 0);
					OutGoodsReportLine.StockSum = (OutGoodsReportLine.StockSum ?? 0) + (i.StockSum ?? 0);
					OutGoodsReportLine.StockSumWithOutNDS = (OutGoodsReportLine.StockSumWithOutNDS ?? 0) + (i.StockSumWithOutNDS ?? 0);
					OutGoodsReportLine.StockSumWithOutNDS10 = (OutGoodsReportLine.StockSumWithOutNDS10 ?? 0) + (i.StockSumWithOutNDS10 ?? 0);
					OutGoodsReportLine.StockSumNDS10 = (OutGoodsReportLine.StockSumNDS10 ?? 0) + (i.StockSumNDS10 ?? 0);
					OutGoodsReportLine.StockSumWithOutNDS20 = (OutGoodsReportLine.StockSumWithOutNDS20 ?? 0) + (i.StockSumWithOutNDS20 ?? 0);
					OutGoodsReportLine.StockSumNDS20 = (OutGoodsReportLine.StockSumNDS20 ?? 0) + (i.StockSumNDS20 ?? 0);
					OutGoodsReportLine.RetailSum = (OutGoodsReportLine.RetailSum ?? 0) + (i.RetailSum ?? 0);
					OutGoodsReportLine.RetailSumWithOutNDS = (OutGoodsReportLine.RetailSumWithOutNDS ?? 0) + (i.RetailSumWithOutNDS ?? 0);
					OutGoodsReportLine.RetailSumWithOutNDS10 = (OutGoodsReportLine.RetailSumWithOutNDS10 ?? 0) + (i.RetailSumWithOutNDS10 ?? 0);
					OutGoodsReportLine.RetailSumNDS10 = (OutGoodsReportLine.RetailSumNDS10 ?? 0) + (i.RetailSumNDS10 ?? 0);
					OutGoodsReportLine.RetailSumWithOutNDS20 = (OutGoodsReportLine.RetailSumWithOutNDS20 ?? 0) + (i.RetailSumWithOutNDS20 ?? 0);
					OutGoodsReportLine.RetailSumNDS20 = (OutGoodsReportLine.RetailSumNDS20 ?? 0) + (i.RetailSumNDS20 ?? 0);
					OutGoodsReportLine.FactSum = (OutGoodsReportLine.FactSum ?? 0) + (i.FactSum ?? 0);
					OutGoodsReportLine.FactSumWithOutNDS = (OutGoodsReportLine.FactSumWithOutNDS ?? 0) + (i.FactSumWithOutNDS ?? 0);
					OutGoodsReportLine.FactSumWithOutNDS10 = (OutGoodsReportLine.FactSumWithOutNDS10 ?? 0) + (i.FactSumWithOutNDS10 ?? 0);
					OutGoodsReportLine.FactSumNDS10 = (OutGoodsReportLine.FactSumNDS10 ?? 0) + (i.FactSumNDS10 ?? 0);
					OutGoodsReportLine.FactSumWithOutNDS20 = (OutGoodsReportLine.FactSumWithOutNDS20 ?? 0) + (i.FactSumWithOutNDS20 ?? 0);
					OutGoodsReportLine.FactSumNDS20 = (OutGoodsReportLine.FactSumNDS20 ?? 0) + (i.FactSumNDS20 ?? 0);
				}
			}
			// The incoming total is added now. The combined total next reads its finished values.
			goodsReportLine.Add(InGoodsReportLine);

			// Combined total of the opening balance and incoming movement. Sort1 10 with Sort2 0
			// places it first in bucket 10, just before the outgoing header, which has Sort2 1.
			var ItogoGoodsReportLine = new GoodsReporWithNDSLine()
			{
				Bold = true,
				Sort1 = 10,
				Sort2 = 0,
				MovementType = "",
				Counterparty = "",
				Document = "",
				Description = "Итого по приходу с остатком"
			};
			// Opening plus incoming, per column, with nulls as 0. For example, an opening retail
			// sum of 1000 and incoming 250 give 1250. The opening row's Fact columns are always
			// null, so the combined Fact columns equal the incoming ones.
			ItogoGoodsReportLine.SupplierSum = (BeginGoodsReportLine.SupplierSum ?? 0) + (InGoodsReportLine.SupplierSum ?? 0);
			ItogoGoodsReportLine.SupplierSumWithOutNDS = (BeginGoodsReportLine.SupplierSumWithOutNDS ?? 0) + (InGoodsReportLine.SupplierSumWithOutNDS ?? 0);
			ItogoGoodsReportLine.SupplierSumWithOutNDS10 = (BeginGoodsReportLine.SupplierSumWithOutNDS10 ?? 0) + (InGoodsReportLine.SupplierSumWithOutNDS10 ?? 0);
			ItogoGoodsReportLine.SupplierSumNDS10 = (BeginGoodsReportLine.SupplierSumNDS10 ?? 0) + (InGoodsReportLine.SupplierSumNDS10 ?? 0);
			ItogoGoodsReportLine.SupplierSumWithOutNDS20 = (BeginGoodsReportLine.SupplierSumWithOutNDS20 ?? 0) + (InGoodsReportLine.SupplierSumWithOutNDS20 ?? 0);
			ItogoGoodsReportLine.SupplierSumNDS20 = (BeginGoodsReportLine.SupplierSumNDS20 ?? 0) + (InGoodsReportLine.SupplierSumNDS20 ?? 0);
			ItogoGoodsReportLine.StockSum = (BeginGoodsReportLine.StockSum ?? 0) + (InGoodsReportLine.StockSum ?? 0);
			ItogoGoodsReportLine.StockSumWithOutNDS = (BeginGoodsReportLine.StockSumWithOutNDS ?? 0) + (InGoodsReportLine.StockSumWithOutNDS ?? 0);
			ItogoGoodsReportLine.StockSumWithOutNDS10 = (BeginGoodsReportLine.StockSumWithOutNDS10 ?? 0) + (InGoodsReportLine.StockSumWithOutNDS10 ?? 0);
			ItogoGoodsReportLine.StockSumNDS10 = (BeginGoodsReportLine.StockSumNDS10 ?? 0) + (InGoodsReportLine.StockSumNDS10 ?? 0);
			ItogoGoodsReportLine.StockSumWithOutNDS20 = (BeginGoodsReportLine.StockSumWithOutNDS20 ?? 0) + (InGoodsReportLine.StockSumWithOutNDS20 ?? 0);
			ItogoGoodsReportLine.StockSumNDS20 = (BeginGoodsReportLine.StockSumNDS20 ?? 0) + (InGoodsReportLine.StockSumNDS20 ?? 0);
			ItogoGoodsReportLine.RetailSum = (BeginGoodsReportLine.RetailSum ?? 0) + (InGoodsReportLine.RetailSum ?? 0);
			ItogoGoodsReportLine.RetailSumWithOutNDS = (BeginGoodsReportLine.RetailSumWithOutNDS ?? 0) + (InGoodsReportLine.RetailSumWithOutNDS ?? 0);
			ItogoGoodsReportLine.RetailSumWithOutNDS10 = (BeginGoodsReportLine.RetailSumWithOutNDS10 ?? 0) + (InGoodsReportLine.RetailSumWithOutNDS10 ?? 0);
			ItogoGoodsReportLine.RetailSumNDS10 = (BeginGoodsReportLine.RetailSumNDS10 ?? 0) + (InGoodsReportLine.RetailSumNDS10 ?? 0);
			ItogoGoodsReportLine.RetailSumWithOutNDS20 = (BeginGoodsReportLine.RetailSumWithOutNDS20 ?? 0) + (InGoodsReportLine.RetailSumWithOutNDS20 ?? 0);
			ItogoGoodsReportLine.RetailSumNDS20 = (BeginGoodsReportLine.RetailSumNDS20 ?? 0) + (InGoodsReportLine.RetailSumNDS20 ?? 0);
			ItogoGoodsReportLine.FactSum = (BeginGoodsReportLine.FactSum ?? 0) + (InGoodsReportLine.FactSum ?? 0);
			ItogoGoodsReportLine.FactSumWithOutNDS = (BeginGoodsReportLine.FactSumWithOutNDS ?? 0) + (InGoodsReportLine.FactSumWithOutNDS ?? 0);
			ItogoGoodsReportLine.FactSumWithOutNDS10 = (BeginGoodsReportLine.FactSumWithOutNDS10 ?? 0) + (InGoodsReportLine.FactSumWithOutNDS10 ?? 0);
			ItogoGoodsReportLine.FactSumNDS10 = (BeginGoodsReportLine.FactSumNDS10 ?? 0) + (InGoodsReportLine.FactSumNDS10 ?? 0);
			ItogoGoodsReportLine.FactSumWithOutNDS20 = (BeginGoodsReportLine.FactSumWithOutNDS20 ?? 0) + (InGoodsReportLine.FactSumWithOutNDS20 ?? 0);
			ItogoGoodsReportLine.FactSumNDS20 = (BeginGoodsReportLine.FactSumNDS20 ?? 0) + (InGoodsReportLine.FactSumNDS20 ?? 0);

			// The combined and outgoing totals join the list before the closing balance is built.
			// The per-document pass later scans the whole list, but these rows have an empty
			// Document, so no label matches them.
			goodsReportLine.Add(ItogoGoodsReportLine);
			goodsReportLine.Add(OutGoodsReportLine);

			// The checks guard against a missing discount and a zero retail sum before dividing.
			// Math.Round defaults to round-half-to-even, so a percentage like 0.125 becomes 0.12.
			if (OutGoodsReportLine.Discont != null && OutGoodsReportLine.RetailSum != null && OutGoodsReportLine.RetailSum != 0)
			{
				OutGoodsReportLine.DiscontPercent = Math.Round((OutGoodsReportLine.Discont / OutGoodsReportLine.RetailSum * Percent).Value, 2);
			}

			// Sort1 40 is the highest bucket, so the closing balance sorts last.
			var endGoodsReportLine = new GoodsReporWithNDSLine()
			{
				Bold = true,
				Sort1 = 40,
				Sort2 = 0,
				MovementType = "Остаток на конец периода",
				Counterparty = "",
				Document = "",
				Description = "Остаток на конец периода"
			};

			// Closing balance = opening + incoming − outgoing, per column, with nulls as 0. For
			// example, 1000 + 250 − 400 gives 850. Only the Supplier, Stock and Retail families
			// are computed here, so this line's Fact and discount columns stay unset.
			endGoodsReportLine.SupplierSum = (BeginGoodsReportLine.SupplierSum ?? 0) + (InGoodsReportLine.SupplierSum ?? 0) - (OutGoodsReportLine.SupplierSum ?? 0);
			endGoodsReportLine.SupplierSumWithOutNDS = (BeginGoodsReportLine.SupplierSumWithOutNDS ?? 0) + (InGoodsReportLine.SupplierSumWithOutNDS ?? 0) - (OutGoodsReportLine.SupplierSumWithOutNDS ?? 0);
			endGoodsReportLine.SupplierSumWithOutNDS10 = (BeginGoodsReportLine.SupplierSumWithOutNDS10 ?? 0) + (InGoodsReportLine.SupplierSumWithOutNDS10 ?? 0) - (OutGoodsReportLine.SupplierSumWithOutNDS10 ?? 0);
			endGoodsReportLine.SupplierSumNDS10 = (BeginGoodsReportLine.SupplierSumNDS10 ?? 0) + (InGoodsReportLine.SupplierSumNDS10 ?? 0) - (OutGoodsReportLine.SupplierSumNDS10 ?? 0);
			endGoodsReportLine.SupplierSumWithOutNDS20 = (BeginGoodsReportLine.SupplierSumWithOutNDS20 ?? 0) + (InGoodsReportLine.SupplierSumWithOutNDS20 ?? 0) - (OutGoodsReportLine.SupplierSumWithOutNDS20 ?? 0);
			endGoodsReportLine.SupplierSumNDS20 = (BeginGoodsReportLine.SupplierSumNDS20 ?? 0) + (InGoodsReportLine.SupplierSumNDS20 ?? 0) - (OutGoodsReportLine.SupplierSumNDS20 ?? 0);
			endGoodsReportLine.StockSum = (BeginGoodsReportLine.StockSum ?? 0) + (InGoodsReportLine.StockSum ?? 0) - (OutGoodsReportLine.StockSum ?? 0);
			endGoodsReportLine.StockSumWithOutNDS = (BeginGoodsReportLine.StockSumWithOutNDS ?? 0) + (InGoodsReportLine.StockSumWithOutNDS ?? 0) - (OutGoodsReportLine.StockSumWithOutNDS ?? 0);
			endGoodsReportLine.StockSumWithOutNDS10 = (BeginGoodsReportLine.StockSumWithOutNDS10 ?? 0) + (InGoodsReportLine.StockSumWithOutNDS10 ?? 0) - (OutGoodsReportLine.StockSumWithOutNDS10 ?? 0);
			endGoodsReportLine.StockSumNDS10 = (BeginGoodsReportLine.StockSumNDS10 ?? 0) + (InGoodsReportLine.StockSumNDS10 ?? 0) - (OutGoodsReportLine.StockSumNDS10 ?? 0);
			endGoodsReportLine.StockSumWithOutNDS20 = (BeginGoodsReportLine.StockSumWithOutNDS20 ?? 0) + (InGoodsReportLine.StockSumWithOutNDS20 ?? 0) - (OutGoodsReportLine.StockSumWithOutNDS20 ?? 0);
			endGoodsReportLine.StockSumNDS20 = (BeginGoodsReportLine.StockSumNDS20 ?? 0) + (InGoodsReportLine.StockSumNDS20 ?? 0) - (OutGoodsReportLine.StockSumNDS20 ?? 0);
			endGoodsReportLine.RetailSum = (BeginGoodsReportLine.RetailSum ?? 0) + (InGoodsReportLine.RetailSum ?? 0) - (OutGoodsReportLine.RetailSum ?? 0);
			endGoodsReportLine.RetailSumWithOutNDS = (BeginGoodsReportLine.RetailSumWithOutNDS ?? 0) + (InGoodsReportLine.RetailSumWithOutNDS ?? 0) - (OutGoodsReportLine.RetailSumWithOutNDS ?? 0);
			endGoodsReportLine.RetailSumWithOutNDS10 = (BeginGoodsReportLine.RetailSumWithOutNDS10 ?? 0) + (InGoodsReportLine.RetailSumWithOutNDS10 ?? 0) - (OutGoodsReportLine.RetailSumWithOutNDS10 ?? 0);
			endGoodsReportLine.RetailSumNDS10 = (BeginGoodsReportLine.RetailSumNDS10 ?? 0) + (InGoodsReportLine.RetailSumNDS10 ?? 0) - (OutGoodsReportLine.RetailSumNDS10 ?? 0);
			endGoodsReportLine.RetailSumWithOutNDS20 = (BeginGoodsReportLine.RetailSumWithOutNDS20 ?? 0) + (InGoodsReportLine.RetailSumWithOutNDS20 ?? 0) - (OutGoodsReportLine.RetailSumWithOutNDS20 ?? 0);
			endGoodsReportLine.RetailSumNDS20 = (BeginGoodsReportLine.RetailSumNDS20 ?? 0) + (InGoodsReportLine.RetailSumNDS20 ?? 0) - (OutGoodsReportLine.RetailSumNDS20 ?? 0);

			// The instance keeps the closing line alongside the other three totals.
			EndGoodsReportLine = endGoodsReportLine;
			goodsReportLine.Add(EndGoodsReportLine);

			// Per-document-label subtotal. Its sums come from every list row with exactly this
			// label, across all documents of that kind, so the order of Documents has no effect on
			// the result.
			foreach (var i in Documents)
			{
				var row = new GoodsReporWithNDSLine();
				// Ends up as the Sort1 of the last matching row, so the subtotal and its header
				// join that kind's bucket. Every query puts one constant Sort1 on its label, so
				// all matching rows agree.
				uint sort = 0;
				// New rows are added only after this inner scan ends. Adding to a List while a
				// foreach runs over it throws InvalidOperationException.
				foreach (var i2 in goodsReportLine)
				{
					// The comparison is exact and ordinal, so labels that differ only by a
					// trailing space, such as the two transfer labels, get separate subtotals.
					if (i == i2.Document)
					{
						row.SupplierSum = (row.SupplierSum ?? 0) + (i2.SupplierSum ?? 0);
						row.SupplierSumWithOutNDS = (row.SupplierSumWithOutNDS ?? 0) + (i2.SupplierSumWithOutNDS ?? 0);
						row.SupplierSumWithOutNDS10 = (row.SupplierSumWithOutNDS10 ?? 0) + (i2.SupplierSumWithOutNDS10 ?? 0);
						row.SupplierSumNDS10 = (row.SupplierSumNDS10 ?? 0) + (i2.SupplierSumNDS10 ?? 0);
						row.SupplierSumWithOutNDS20 = (row.SupplierSumWithOutNDS20 ?? 0) + (i2.SupplierSumWithOutNDS20 ?? 0);
						row.SupplierSumNDS20 = (row.SupplierSumNDS20 ?? 0) + (i2.SupplierSumNDS20 ?? 0);
						row.StockSum = (row.StockSum ?? 0) + (i2.StockSum ?? 0);
						row.StockSumWithOutNDS = (row.StockSumWithOutNDS ?? 0) + (i2.StockSumWithOutNDS ?? 0);
						row.StockSumWithOutNDS10 = (row.StockSumWithOutNDS10 ?? 0) + (i2.StockSumWithOutNDS10 ?? 0);
						row.StockSumNDS10 = (row.StockSumNDS10 ?? 0) + (i2.StockSumNDS10 ?? 0);
						row.StockSumWithOutNDS20 = (row.StockSumWithOutNDS20 ?? 0) + (i2.StockSumWithOutNDS20 ?? 0);
						row.StockSumNDS20 = (row.StockSumNDS20 ?? 0) + (i2.StockSumNDS20 ?? 0);
						row.RetailSum = (row.RetailSum ?? 0) + (i2.RetailSum ?? 0);
						row.RetailSumWithOutNDS = (row.RetailSumWithOutNDS ?? 0) + (i2.RetailSumWithOutNDS ?? 0);
						row.RetailSumWithOutNDS10 = (row.RetailSumWithOutNDS10 ?? 0) + (i2.RetailSumWithOutNDS10 ?? 0);
						row.RetailSumNDS10 = (row.RetailSumNDS10 ?? 0) + (i2.RetailSumNDS10 ?? 0);
						row.RetailSumWithOutNDS20 = (row.RetailSumWithOutNDS20 ?? 0) + (i2.RetailSumWithOutNDS20 ?? 0);
						row.RetailSumNDS20 = (row.RetailSumNDS20 ?? 0) + (i2.RetailSumNDS20 ?? 0);
						row.FactSum = (row.FactSum ?? 0) + (i2.FactSum ?? 0);
						row.FactSumWithOutNDS = (row.FactSumWithOutNDS ?? 0) + (i2.FactSumWithOutNDS ?? 0);
						row.FactSumWithOutNDS10 = (row.FactSumWithOutNDS10 ?? 0) + (i2.FactSumWithOutNDS10 ?? 0);
						row.FactSumNDS10 = (row.FactSumNDS10 ?? 0) + (i2.FactSumNDS10 ?? 0);
						row.FactSumWithOutNDS20 = (row.FactSumWithOutNDS20 ?? 0) + (i2.FactSumWithOutNDS20 ?? 0);
						row.FactSumNDS20 = (row.FactSumNDS20 ?? 0) + (i2.FactSumNDS20 ?? 0);
						// Only the till row carries discount and free-sale figures, so the
						// subtotals of all other documents keep those columns unset.
						if (i2.Document == "Кассовый отчет")
						{
							row.FreeSaleSum = (row.FreeSaleSum ?? 0) + (i2.FreeSaleSum ?? 0);
							row.Discont = (row.Discont ?? 0) + (i2.Discont ?? 0);
							row.DiscontWithOutNDS = (row.DiscontWithOutNDS ?? 0) + (i2.DiscontWithOutNDS ?? 0);
							row.DiscontWithOutNDS10 = (row.DiscontWithOutNDS10 ?? 0) + (i2.DiscontWithOutNDS10 ?? 0);
							row.DiscontNDS10 = (row.DiscontNDS10 ?? 0) + (i2.DiscontNDS10 ?? 0);
							row.DiscontWithOutNDS20 = (row.DiscontWithOutNDS20 ?? 0) + (i2.DiscontWithOutNDS20 ?? 0);
							row.DiscontNDS20 = (row.DiscontNDS20 ?? 0) + (i2.DiscontNDS20 ?? 0);
						}
						// Equal for all matches of one label, so overwriting on each match is
						// harmless.
						sort = i2.Sort1;
					}
				}
				// The percentage is derived again from the summed discount and retail, not copied
				// from the SQL value. For example, a discount of 20 on a retail sum of 200 gives
				// 10.
				if (i == "Кассовый отчет")
				{
					if (row.Discont != null && row.RetailSum != null && row.RetailSum != 0)
					{
						row.DiscontPercent = Math.Round((row.Discont / row.RetailSum * Percent).Value, 2);
					}
				}
				row.Bold = true;
				row.Sort1 = sort;
				// int.MaxValue places the subtotal after every other row of its bucket,
				// counterparty groups included.
				row.Sort2 = int.MaxValue;
				row.Description = "   Итого по документу " + i;
				goodsReportLine.Add(row);
				// The "Вид движения" header gets Sort2 −1, so it heads its bucket above the kind's
				// rows and counterparty groups.
				goodsReportLine.Add(new GoodsReporWithNDSLine() { Bold = true, Sort1 = sort, Sort2 = -1, MovementType = "", Counterparty = "", Document = "", Description = "   Вид движения " + i });
			}

			// Group number, shared as Sort2 by a pair's source rows, its subtotal and its header.
			// It keeps rising across all kinds, so it stays unique over the whole report.
			var j = 1;
			// Pairs are ordered by the concatenated key, so groups inside a bucket follow the
			// document label, then the counterparty. In practice that means counterparty order
			// within one kind.
			foreach (var Document in Suppliers.OrderBy(x => x.Key))
			{
				var row = new GoodsReporWithNDSLine();
				uint sort1 = 0;
				// As in the per-document pass, rows are appended only after this scan completes.
				foreach (var i2 in goodsReportLine)
				{
					// The key and the value must both match. That ties the row to one document
					// label and one exact counterparty.
					if (Document.Key == i2.Document + i2.Counterparty && Document.Value == i2.Counterparty)
					{
						row.SupplierSum = (row.SupplierSum ?? 0) + (i2.SupplierSum ?? 0);
						row.SupplierSumWithOutNDS = (row.SupplierSumWithOutNDS ?? 0) + (i2.SupplierSumWithOutNDS ?? 0);
						row.SupplierSumWithOutNDS10 = (row.SupplierSumWithOutNDS10 ?? 0) + (i2.SupplierSumWithOutNDS10 ?? 0);
						row.SupplierSumNDS10 = (row.SupplierSumNDS10 ?? 0) + (i2.SupplierSumNDS10 ?? 0);
						row.SupplierSumWithOutNDS20 = (row.SupplierSumWithOutNDS20 ?? 0) + (i2.SupplierSumWithOutNDS20 ?? 0);
						row.SupplierSumNDS20 = (row.SupplierSumNDS20 ?? 0) + (i2.SupplierSumNDS20 ?? 0);
						row.StockSum = (row.StockSum ?? 0) + (i2.StockSum ?? 0);
						row.StockSumWithOutNDS = (row.StockSumWithOutNDS ?? 0) + (i2.StockSumWithOutNDS ?? 0);
						row.StockSumWithOutNDS10 = (row.StockSumWithOutNDS10 ?? 0) + (i2.StockSumWithOutNDS10 ?? 0);
						row.StockSumNDS10 = (row.StockSumNDS10 ?? 0) + (i2.StockSumNDS10 ?? 0);
						row.StockSumWithOutNDS20 = (row.StockSumWithOutNDS20 ?? 0) + (i2.StockSumWithOutNDS20 ?? 0);
						row.StockSumNDS20 = (row.StockSumNDS20 ?? 0) + (i2.StockSumNDS20 ?? 0);
						row.RetailSum = (row.RetailSum ?? 0) + (i2.RetailSum ?? 0);
						row.RetailSumWithOutNDS = (row.RetailSumWithOutNDS ?? 0) + (i2.RetailSumWithOutNDS ?? 0);
						row.RetailSumWithOutNDS10 = (row.RetailSumWithOutNDS10 ?? 0) + (i2.RetailSumWithOutNDS10 ?? 0);
						row.RetailSumNDS10 = (row.RetailSumNDS10 ?? 0) + (i2.RetailSumNDS10 ?? 0);
						row.RetailSumWithOutNDS20 = (row.RetailSumWithOutNDS20 ?? 0) + (i2.RetailSumWithOutNDS20 ?? 0);
						row.RetailSumNDS20 = (row.RetailSumNDS20 ?? 0) + (i2.RetailSumNDS20 ?? 0);
						row.FactSum = (row.FactSum ?? 0) + (i2.FactSum ?? 0);
						row.FactSumWithOutNDS = (row.FactSumWithOutNDS ?? 0) + (i2.FactSumWithOutNDS ?? 0);
						row.FactSumWithOutNDS10 = (row.FactSumWithOutNDS10 ?? 0) + (i2.FactSumWithOutNDS10 ?? 0);
						row.FactSumNDS10 = (row.FactSumNDS10 ?? 0) + (i2.FactSumNDS10 ?? 0);
						row.FactSumWithOutNDS20 = (row.FactSumWithOutNDS20 ?? 0) + (i2.FactSumWithOutNDS20 ?? 0);
						row.FactSumNDS20 = (row.FactSumNDS20 ?? 0) + (i2.FactSumNDS20 ?? 0);
						if (row.Document == "Кассовый отчет")
						{
							row.FreeSaleSum = (row.FreeSaleSum ?? 0) + (i2.FreeSaleSum ?? 0);
							row.Discont = (row.Discont ?? 0) + (i2.Discont ?? 0);
							row.DiscontWithOutNDS = (row.DiscontWithOutNDS ?? 0) + (i2.DiscontWithOutNDS ?? 0);
							row.DiscontWithOutNDS10 = (row.DiscontWithOutNDS10 ?? 0) + (i2.DiscontWithOutNDS10 ?? 0);
							row.DiscontNDS10 = (row.DiscontNDS10 ?? 0) + (i2.DiscontNDS10 ?? 0);
							row.DiscontWithOutNDS20 = (row.DiscontWithOutNDS20 ?? 0) + (i2.DiscontWithOutNDS20 ?? 0);
							row.DiscontNDS20 = (row.DiscontNDS20 ?? 0) + (i2.DiscontNDS20 ?? 0);
						}
						// Equal for every row of one label, so the last assignment is as good as
						// any.
						sort1 = i2.Sort1;
						// Moves each source row into its counterparty group by overwriting its
						// Sort2 with the group number. Rows without a counterparty keep their
						// Sort2 and stay outside any group.
						i2.Sort2 = j;
					}
				}
				if (row.Document == "Кассовый отчет")
				{
					if ((row.Discont != null) && (row.RetailSum != null) && (row.RetailSum != 0))
					{
						row.DiscontPercent = Math.Round((row.Discont / row.RetailSum * Percent).Value, 2);
					}
				}
				row.Bold = true;
				// The subtotal and header go into the same bucket as the rows they summarise.
				row.Sort1 = sort1;
				row.Sort2 = j;
				row.Counterparty = Document.Value;
				// A date a century ahead is later than any real document date, so the final sort's
				// date key puts the subtotal after its group's rows.
				row.DocumentDate = DateTime.Today.AddYears(100); // это не дата, а сортировка
				row.Description = "      Итого по контрагенту " + Document.Value;
				goodsReportLine.Add(row);
				// The group header leaves DocumentDate unset, so it sorts ahead of the group's
				// dated rows. Its Sort2 matches the group number, which puts it in the same group.
				goodsReportLine.Add(new GoodsReporWithNDSLine() { Bold = true, Sort1 = sort1, Sort2 = j, MovementType = "", Counterparty = Document.Value, Document = "", Description = "       " + Document.Value });
				j++;
			}

			// Section header placed in bucket 0, the opening balance's bucket, so it appears
			// before the incoming kinds, which start at bucket 1.
			goodsReportLine.Add(new GoodsReporWithNDSLine() {Bold = true, Sort1 = 0, Sort2 = 1, MovementType = "", Counterparty = "", Document = "", Description = "ПРИХОД"});
			// Section header in bucket 10 with Sort2 1: after the combined total (Sort2 0) and
			// before the outgoing kinds, which start at bucket 11.
			goodsReportLine.Add(new GoodsReporWithNDSLine() {Bold = true, Sort1 = 10, Sort2 = 1, MovementType = "", Counterparty = "", Document = "", Description = "РАСХОД"});
			// Placement comes only from these keys. Sort1 picks the section: 0 opening, 1–6
			// incoming, 9 incoming total, 10 combined total and outgoing header, 11–17 outgoing,
			// 20 outgoing total, 40 closing. Sort2 orders headers (−1), counterparty groups (1 and
			// up) and subtotals (int.MaxValue) inside it. DocumentDate orders rows within a group.
			// LINQ's OrderBy is stable, so ties keep the order in which rows were added.
			return goodsReportLine.OrderBy(x => x.Sort1).ThenBy(x => x.Sort2).ThenBy(x => x.DocumentDate).ToList();
		}
	}
}
