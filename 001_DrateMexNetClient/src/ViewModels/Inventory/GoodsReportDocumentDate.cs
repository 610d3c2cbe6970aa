/*
 * Builds a goods movement report for the selected addresses and date range, shows it as an ordered
 * list of GoodsReportLine rows, and exports it to Excel or prints it. Generate asks for
 * confirmation when the period ends within the last week, then runs LoadData through Query.
 * LoadData calls GetData three times: for an opening balance, for the period's movements and for a
 * closing balance. It adds stored snapshot amounts to both balances, then appends incoming and
 * outgoing totals, subtotals per document kind and per counterparty, and section headers, and
 * orders everything by Sort1, Sort2 and DocumentDate. Export, ExportShortExcel, ExportShort,
 * TruePrint and EnterItems all read the resulting Items value, so each of them returns early while
 * Items is still null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using DrateMex.Contract;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using Common.NHibernate;
using Common.Tools;
using Dapper;
using NHibernate;
using ColumnSettings = DrateMex.Net.Client.Models.ColumnSettings;
using HSSFWorkbook = NPOI.HSSF.UserModel.HSSFWorkbook;
namespace DrateMex.Net.Client.ViewModels.Inventory
{
	/// <summary>
	/// A report screen that also implements IPrintable; Print hands the work to TruePrint, and
	/// Begin, End and Addresses2 are shared by the query, the printed form and the Excel header.
	/// </summary>
	public class GoodsReportDocumentDate : SlimScreen, IPrintable
	{

		/// <summary>
		/// Uses the default title and keeps sales as one collapsed row for the whole period instead
		/// of one row per day.
		/// </summary>
		public GoodsReportDocumentDate() : this("Товарный отчет по дате документа", false)
		{

		}

		public GoodsReportDocumentDate(string displayName, bool showDetailDaySales)
		{
			// Set before anything else reads it: GetData uses it to switch the sales branch
			// between one summary row and one row per accounting date, LoadData adds a daily block
			// when it is true, and Export uses it to choose which persisted column settings apply.
			ShowDetailDaySales = showDetailDaySales;
			// The default period runs from one month before today to today; the queries add a day
			// to End, so documents dated today are included.
			Begin.Value = DateTime.Today.AddMonths(-1);
			End.Value = DateTime.Today;
			// An empty list until Load fills it, so LoadData sees no selected address if it runs
			// before Load.
			Addresses2.Value = new List<Selectable<Address>>();
			DisplayName = displayName;
			// Both print commands and the Excel export read Items, so they do nothing until
			// Generate has filled it.
			Commands.Add(new PrintCommand("Товарный отчет", () => TruePrint()));
			Commands.Add(new PrintCommand("Сокращенный товарный отчет", ExportShort));
			Commands.Add(new ExportCommand("Сокращенный товарный отчет", ExportShortExcel));
			// While the async level is raised during Generate, this subscription keeps the
			// generate action disabled.
			IsAsyncOperationInProgress.Subscribe(x => IsGenerateEnabled.Value = !x);
			// Every new result selects its first row, or null when the list is null or empty.
			Items.Subscribe(_ => CurrentItem.Value = Items.Value?.FirstOrDefault());
			// Only rows with both a document type and an id can be opened. Sales, balance, header
			// and total rows have a null Id, so ShowEnter is disabled for them.
			CurrentItem.Select(i => i != null && i.TypeDoc.HasValue && i.Id.HasValue)
				.Subscribe(CanShowEnter);
		}

		public bool ShowDetailDaySales { get; set; }
		public NotifyValue<DateTime> Begin { get; set; }
		public NotifyValue<DateTime> End { get; set; }
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
		/// <summary>
		/// Replaced as a whole by Generate; the list is already sorted for display.
		/// </summary>
		public NotifyValue<List<GoodsReportLine>> Items { get; set; }
		public NotifyValue<GoodsReportLine> CurrentItem { get; set; }
		public NotifyValue<bool> CanShowEnter { get; set; }
		/// <summary>
		/// Built by LoadData for the incoming total; the same instance is also in the list LoadData
		/// returns.
		/// </summary>
		public GoodsReportLine InGoodsReportLine { get; set; }
		/// <summary>
		/// Built by LoadData for the outgoing total; the same instance is also in the list LoadData
		/// returns.
		/// </summary>
		public GoodsReportLine OutGoodsReportLine { get; set; }
		public NotifyValue<bool> IsGenerateEnabled { get; set; }

		public override Task Load()
		{
			// Wraps each address from the base screen so it can be ticked; LoadData, the printed
			// form and the Excel header read only the ticked ones.
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			return base.Load();
		}

		public async Task Generate()
		{
			// week is six days before today. Example: with today on the 20th, week is the 14th, so
			// an End on the 15th triggers both confirmations and an End on the 14th does not.
			var today = SystemTime2.Today();
			var week = today.AddDays(-6);
			if (End.Value > week) {
				// Cancelling either dialog returns before any query, so Items keeps its previous
				// value.
				if (Manager.Question(@"Отчет формируется по дате документа и будет итоговым, если Вы уже оприходовали и провели все документы за указанный период. Для получения окончательного результата рекомендуем формировать отчет через 5 дней после запрашиваемого периода и после проведения всех документов.", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
					return;
				if (Manager.Question(@"Формируя отчёт сегодня, Вы подтверждаете, что все документы за указанный период уже проведены. Учитывайте эту информацию при сравнении данных из отчётов за разные периоды.", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
					return;
			}
			// The level is raised before the await and lowered in finally, so a failing query
			// still re-enables generation.
			IsAsyncOperationInProgress.Level++;
			try
			{
				// Query supplies the stateless session LoadData needs. Assigning Items also resets
				// CurrentItem through the constructor's subscription.
				Items.Value = await Query(s => LoadData(s));
			}
			finally
			{
				IsAsyncOperationInProgress.Level--;
			}
		}

		/// <summary>
		/// Runs one union over all document kinds for the half-open range begin &lt;= date &lt; end
		/// and returns one row per document, plus the sales branch. When itog is true it wraps the
		/// union in an aggregate and returns exactly one signed balance row labelled itog_name.
		/// </summary>
		private List<GoodsReportLine> GetData(IStatelessSession session, uint[] addressIds, DateTime begin,
			DateTime end, bool itog = false, string itog_name = "")
		{
			var queryInfo = new List<string>();
			// With no address selected, the filter becomes a condition that is never true, so
			// every branch returns no documents. The aggregate form still returns its one row,
			// with null sums.
			if (addressIds.Length == 0) {
				queryInfo.Add(" false = 1 ");
			} else {
				// Dapper expands the addressIds array bound to @addresses into the values of the
				// IN list.
				queryInfo.Add("a.Id in @addresses ");
			}

			// The same filter is appended to every branch. For displacement documents, alias a is
			// the destination address in the incoming branch and the source address in the
			// outgoing branch, so a transfer between two selected addresses counts on both sides.
			var filterold = queryInfo.Count > 0 ? " and " + queryInfo.Implode(" and ") : "";

			// In detail mode the sales branch is grouped by accounting date, with that date as
			// DocumentDate and Bold false. Otherwise it aggregates the whole period into one bold
			// row with a null date, which short exports keep.
			var showDSale = ShowDetailDaySales ? "group by c.accounting_date" : "";
			var showDate = ShowDetailDaySales ? "c.accounting_date" : "null";
			var showSort = ShowDetailDaySales ? "0" : "1";

			// Outer aggregate used for balances. Each inner row is added when its MovementType is
			// 'Приход' and subtracted otherwise, so an incoming waybill with StockSum 1000 and a
			// write-off of 200 give 800. NULLIF turns a zero total into null so it prints blank.
			// The percent is (retail − supplier) / supplier × 100 on the signed sums. Because
			// there is no GROUP BY, the result is one row even when the union is empty.
			var itog_old = @"
select true as Bold,
	0 as Sort1,
	@itogName as MovementType,
	'' as Document,
	null as DocumentDate,
	null as NumberDoc,
	'' as Counterparty,
	@itogName as Description,

	NULLIF(round(sum(CASE WHEN MovementType = 'Приход' THEN 1 ELSE -1 END * s.SupplierSum), 2), 0) as SupplierSum,
	NULLIF(round(sum(CASE WHEN MovementType = 'Приход' THEN 1 ELSE -1 END * s.StockSum), 2), 0) as StockSum,
	NULLIF(round(sum(CASE WHEN MovementType = 'Приход' THEN 1 ELSE -1 END * s.RetailSum), 2), 0) as RetailSum,

	NULLIF(round(case when sum(CASE WHEN MovementType = 'Приход' THEN 1 ELSE -1 END * s.SupplierSum) <> 0 then
		round((sum(CASE WHEN MovementType = 'Приход' THEN 1 ELSE -1 END * s.RetailSum)
			- sum(CASE WHEN MovementType = 'Приход' THEN 1 ELSE -1 END * s.SupplierSum))
		/ sum(CASE WHEN MovementType = 'Приход' THEN 1 ELSE -1 END * s.SupplierSum) * 100, 2) else null end, 2), 0) RetailMarkupPercent,

	NULLIF(round(sum(CASE WHEN MovementType = 'Приход' THEN 1 ELSE -1 END * s.RetailMarkup), 2), 0) as RetailMarkup,
	null FactSum,
	null DiscontPercent,
	null Discont,
	null Id,
	null TypeDoc,
    null FreeSaleSum
from (";

			// Every branch selects the same columns in the same order, which UNION ALL requires,
			// and Dapper maps them onto GoodsReportLine by name. Sort1 fixes each kind's place:
			// 1–6 for incoming and 11–18 for outgoing. Incoming waybills are filtered by
			// DocumentDate, returns by supplier_post_date, and all other kinds by accounting_date.
			// Revaluation and Inventory2 documents are split by the sign of their difference into
			// exactly one branch. Unpacking counts as incoming when retail grew and outgoing when
			// it fell. Checks with CheckType 1 enter with a negative sign, and only checks with
			// Status 0 are read.
			var q = $@"
select
	false Bold,
	1 as Sort1,
	'Приход' MovementType,
	'Приходная накладная' as Document,
	w.DocumentDate as DocumentDate,
	w.ProviderDocumentId as NumberDoc,
	s.FullName Counterparty,
	null as Description,
	NULLIF(round( w.Sum, 2), 0) as SupplierSum,
	NULLIF(round(w.RetailSum, 2), 0) as StockSum,
	NULLIF(round(w.RetailSum, 2), 0) as RetailSum,
	round(case when w.Sum <> 0 then (w.RetailSum - w.Sum + 0.0)
		/ w.Sum * 100 else null end , 2) as RetailMarkupPercent,
	round(w.RetailSum - w.Sum, 2) RetailMarkup,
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
	left join addresses a on a.id = w.AddressId
	left join Suppliers s on s.Id = w.SupplierId
where w.status = 1
	and w.DocumentDate >= @begin
	and w.DocumentDate < @end
{filterold}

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
	{(int) InventoryDocType.ChangePrice} TypeDoc,
  null FreeSaleSum
from ReassessmentDocs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and w.SrcRetailSum < w.RetailSum
	and w.accounting_date >= @begin
	and w.accounting_date < @end
	{filterold}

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
	{(int) InventoryDocType.Inventory} TypeDoc,
  null FreeSaleSum
from InventoryDocs i
	left join addresses a on a.id = i.AddressId
where i.Status = 1
	and i.accounting_date >= @begin
	and i.accounting_date < @end
	{filterold}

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
	{(int) InventoryDocType.Inventory2} TypeDoc,
  null FreeSaleSum
from Inventory2Docs i
	left join addresses a on a.id = i.AddressId
where i.Status = 1
	and i.DifferenceRetailSum > 0
	and i.accounting_date >= @begin
	and i.accounting_date < @end
	{filterold}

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
	{(int) InventoryDocType.Movement} TypeDoc,
  null FreeSaleSum
from DisplacementDocs w
	left join addresses a on a.Id = w.DstAddressId
	left join addresses aa on aa.id = w.AddressId
where w.Status = 2
	and w.accounting_date >= @begin
	and w.accounting_date < @end
	{filterold}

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
	{(int) InventoryDocType.Unpacking} TypeDoc,
  null FreeSaleSum
from UnpackingDocs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and w.SrcRetailSum < w.RetailSum
	and w.accounting_date >= @begin
	and w.accounting_date < @end
	{filterold}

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
	{(int) InventoryDocType.ChangePrice} TypeDoc,
  null FreeSaleSum
from ReassessmentDocs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and w.SrcRetailSum >= w.RetailSum
	and w.accounting_date >= @begin
	and w.accounting_date < @end
	{filterold}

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
	{(int) InventoryDocType.Writeoff} TypeDoc,
  null FreeSaleSum
from WriteoffDocs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and w.accounting_date >= @begin
	and w.accounting_date < @end
	{filterold}

Union all

select
	false Bold, 13 as Sort1, 'Расход' MovementType,
	'Возврат поставщику' as Document,
	w.supplier_post_date DocumentDate,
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
	{(int) InventoryDocType.Return} TypeDoc,
  null FreeSaleSum
from ReturnDocs w
	left join addresses a on a.id = w.AddressId
	left join Suppliers s on s.Id = w.SupplierId
where w.Status = 1
	and w.supplier_post_date >= @begin
	and w.supplier_post_date < @end
	{filterold}

Union all

select
	false Bold, 14 as Sort1, 'Расход' MovementType, 'Инвентаризация 2' as Document,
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
	{(int) InventoryDocType.Inventory2} TypeDoc,
  null FreeSaleSum
from Inventory2Docs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and (w.DifferenceRetailSum < 0 or w.DifferenceRetailSum = 0)
	and w.accounting_date >= @begin
	and w.accounting_date < @end
	{filterold}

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
	{(int) InventoryDocType.Movement} TypeDoc,
  null FreeSaleSum
from DisplacementDocs w
	left join addresses aa on aa.Id = w.DstAddressId
	left join addresses a on a.id = w.AddressId
where w.Status in (1, 2)
	and w.accounting_date >= @begin
	and w.accounting_date < @end
	{filterold}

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
	and w.accounting_date >= @begin
	and w.accounting_date < @end
	{filterold}

Union all

select
	false Bold,
	17 as Sort1,
	'Расход' MovementType,
	'Распаковка' as Document,
	w.Date DocumentDate,
	w.NumberDoc,
	null Counterparty,
	null as Description,
	round(w.SrcSupplySum - w.SupplySum, 2) as SupplierSum,
	round(w.SrcRetailSum - w.RetailSum , 2) as StockSum,
	round(w.SrcRetailSum - w.RetailSum, 2) as RetailSum,
	0 RetailMarkupPercent,
	round(w.SrcRetailSum - w.RetailSum, 2) - round(w.SrcSupplySum - w.SupplySum, 2) RetailMarkup,
	round(w.SrcRetailSum - w.RetailSum, 2) FactSum,
	null DiscontPercent,
	null Discont,
	w.Id,
	{(int) InventoryDocType.Unpacking} TypeDoc,
  null FreeSaleSum
from UnpackingDocs w
	left join addresses a on a.id = w.AddressId
where w.Status = 1
	and w.SrcRetailSum > w.RetailSum
	and w.accounting_date >= @begin
	and w.accounting_date < @end
	{filterold}

Union all

select
	{showSort} Bold, 18 as Sort1, 'Расход' MovementType, '' as Document,
	{showDate} as DocumentDate,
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

	{(int) InventoryDocType.Sales} TypeDoc,

	round(sum(c.FreeSaleSum * case when c.CheckType = 1 then -1 else 1 end), 2) FreeSaleSum
from Checks c
	left join addresses a on a.Id = c.AddressId
where c.accounting_date >= @begin
	and c.accounting_date < @end
	and c.Status = 0

	{filterold}
	{showDSale}
";

			// Closes the subquery opened by itog_old; it is appended only in aggregate mode.
			var q2 = ") s";

			if (itog) {
				q = itog_old + q + q2;
			}

			// Parameters are bound by name. itogName is passed on every call, but only the
			// aggregate text references it.
			var res = session.Connection.Query<GoodsReportLine>(q, new {begin, end, addresses = addressIds, itogName = itog_name}).ToList();

			return res;
		}

		/// <summary>
		/// Assembles the final report list from three GetData calls and in-memory totals. The order
		/// of steps matters: document and counterparty subtotals scan the list after the incoming
		/// and outgoing totals are appended, and the grouping numbers written into Sort2 must be in
		/// place before the closing sort.
		/// </summary>
		public List<GoodsReportLine> LoadData(IStatelessSession session)
		{
			// Multiplier turning ratios into percentages.
			var step = 100;
			var addressIds = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
			// Snapshot rows carry amounts as of their Date. Balances are summed from the first
			// snapshot's date, or from Begin when there is none, and the snapshot amounts are
			// added on top.
			var snapshootDocDates = DocSnapshoot.GetSnapshoots(session, Begin.Value, addressIds);
			var snapshootStart = snapshootDocDates.FirstOrDefault()?.Date ?? Begin.Value;

			var snapshootLine = new GoodsReportLine {
				StockSum = snapshootDocDates.Sum(x => x.StockAmount),
				RetailSum = snapshootDocDates.Sum(x => x.RetailAmount),
				SupplierSum = snapshootDocDates.Sum(x => x.SupplierAmount),
				RetailMarkup = snapshootDocDates.Sum(x => x.RetailMarkup),
			};

			// The opening balance covers snapshootStart up to Begin. The closing balance runs to
			// End plus one day, so documents dated on End count. Example: snapshot on 1 March,
			// Begin 10 March and End 20 March give 1–9 March for the opening balance and 1–20
			// March for the closing one.
			var beginData = GetData(session, addressIds, snapshootStart, Begin.Value.Date, true, "Остаток на начало периода");
			ApplySnapshoot(snapshootLine, beginData);
			var endData = GetData(session, addressIds, snapshootStart, End.Value.Date.AddDays(1), true, "Остаток на конец периода");
			ApplySnapshoot(snapshootLine, endData);
			// The closing balance keeps Sort1 0 from the SQL; 50 moves it below every other group.
			// The opening balance stays at 0 with Sort2 unset, so it sorts ahead of the ПРИХОД
			// header with Sort2 1.
			endData[0].Sort1 = 50;
			// Movements of the period itself start at Begin, not at snapshootStart.
			var itogData = GetData(session, addressIds, Begin.Value, End.Value.Date.AddDays(1), false, "");
			beginData.AddRange(itogData);
			beginData.AddRange(endData);
			// l is the same list object as beginData; every total below is appended to it.
			var l = beginData;
			// Distinct (document kind, movement type) pairs in first-seen order. Rows with an
			// empty Document, such as balances and sales, never enter it.
			var sumInDocFull = new List<(string, string)>();
			// Maps Document + Counterparty to the counterparty name, so the same counterparty
			// under two document kinds forms two separate groups.
			var sumInCounterpartyDocFull = new Dictionary<string, string>();
			decimal? inSum = 0;
			decimal? outSum = 0;
			decimal? sumInStock = 0;
			decimal? sumInRetail = 0;
			decimal? diffRetail = 0;
			decimal? sumInFact = 0;
			decimal? outSumInFact = 0;
			decimal? sumOutStock = 0;
			decimal? sumOutRetail = 0;
			decimal? debugSumMarkup = 0;
			decimal? sumOutDiscont = 0;
			decimal? sumInDiscont = 0;
			decimal? sumOutSale = 0;
			decimal? sumInPercent = 0;
			decimal? sumOutPercent = 0;
			decimal? sumInDiscontPercent = 0;
			decimal? sumOutDiscontPercent = 0;

			// Balance rows carry their label as MovementType, so only document and sales rows feed
			// the incoming and outgoing sums. Null fields are skipped because adding null to a
			// decimal? would make the running total null.
			foreach (var r in l)
			{
				if (!sumInDocFull.Contains((r.Document, r.MovementType)) && !string.IsNullOrEmpty(r.Document))
				{
					sumInDocFull.Add((r.Document, r.MovementType));
				}

				if (!string.IsNullOrEmpty(r.Counterparty))
				{
					if (!sumInCounterpartyDocFull.Keys.Contains(r.Document + r.Counterparty) || !sumInCounterpartyDocFull.Values.Contains(r.Counterparty))
					{
						sumInCounterpartyDocFull.Add(r.Document + r.Counterparty, r.Counterparty);
					}
				}

				if (r.MovementType == "Приход") 
				{

					if (r.SupplierSum != null)
					{
						inSum = inSum + r.SupplierSum;
					}

					if (r.StockSum != null)
					{
						sumInStock = sumInStock + r.StockSum;
					}

					if (r.RetailSum != null)
					{
						sumInRetail = sumInRetail + r.RetailSum;
					}

					if (r.RetailMarkup != null)
					{
						diffRetail = diffRetail + r.RetailMarkup;
					}

					if (r.FactSum != null)
					{
						sumInFact = sumInFact + r.FactSum;
					}

					if (r.Discont != null)
					{
						sumInDiscont = sumInDiscont + r.Discont;
					}
				}

				if (r.MovementType == "Расход")
				{
					if (r.SupplierSum != null)
					{
						outSum = outSum + r.SupplierSum;
					}

					if (r.StockSum != null)
					{
						sumOutStock = sumOutStock + r.StockSum;
					}
					
					if (r.RetailSum != null)
					{
						sumOutRetail = sumOutRetail + r.RetailSum;
					}

					if (r.RetailMarkup != null)
					{
						debugSumMarkup = debugSumMarkup + r.RetailMarkup;
					}

					if (r.FactSum != null)
					{
						outSumInFact = outSumInFact + r.FactSum;
					}

					if (r.FreeSaleSum != null)
					{
						sumOutSale += r.FreeSaleSum;
					}

					if (r.Discont != null)
					{
						sumOutDiscont = sumOutDiscont + r.Discont;
					}
				}
			}

			// Markup percent is (stock − supplier) / supplier × 100. For example, stock 1200 over
			// supplier 1000 gives 20.00. When the supplier total is zero it stays at 0.
			if (inSum != null && inSum != 0)
			{
				sumInPercent = Math.Round(((sumInStock - inSum) / inSum * step).Value, 2);
			}

			// Discount percent is discount / retail × 100 and stays 0 when retail is zero. Zero
			// discounts are then shown as null in the row.
			if (sumInDiscont != null && sumInRetail != null && sumInRetail != 0)
			{
				sumInDiscontPercent = Math.Round((sumInDiscont / sumInRetail * step).Value, 2);
			}

			// Sort1 9 puts the incoming total after incoming kinds 1–6 and before the РАСХОД
			// header at 10.
			InGoodsReportLine = new GoodsReportLine {
				Bold = true, Sort1 = 9, Sort2 = 0, MovementType = "", Counterparty = "", Document = "", Description = "Итого по приходу ",
				SupplierSum = inSum != null ? Math.Round((decimal)inSum, 2) : inSum,
				StockSum = sumInStock != null ? Math.Round((decimal)sumInStock, 2) : sumInStock,
				RetailSum = sumInRetail != null ? Math.Round((decimal)sumInRetail, 2) : sumInRetail,
				RetailMarkupPercent = sumInPercent != null ? Math.Round((decimal)sumInPercent, 2) : sumInPercent,
				RetailMarkup = diffRetail != null ? Math.Round((decimal)diffRetail, 2) : diffRetail,
				FactSum = sumInFact != null ? Math.Round((decimal)sumInFact, 2) : sumInFact,
				FreeSaleSum = null,
				DiscontPercent = sumInDiscontPercent != null && sumInDiscontPercent != 0 ? sumInDiscontPercent : null,
				Discont = sumInDiscont != null && sumInDiscont != 0 ? sumInDiscont : null
			};
			l.Add(InGoodsReportLine);

			if (outSum != null && outSum != 0)
			{
				sumOutPercent = Math.Round(((sumOutStock - outSum) / outSum * step).Value, 2);
			}
			if (sumOutDiscont != null && sumOutRetail != null && sumOutRetail != 0)
			{
				sumOutDiscontPercent = Math.Round((sumOutDiscont / sumOutRetail * step).Value, 2);
			}
			// Sort1 20 puts the outgoing total after outgoing kinds 11–18 and above the closing
			// balance at 50.
			OutGoodsReportLine = new GoodsReportLine {
				Bold = true, Sort1 = 20, Sort2 = 0, MovementType = "", Counterparty = "", Document = "", Description = "Итого по расходу ",
				SupplierSum = outSum != null ? Math.Round((decimal)outSum, 2) : outSum,
				StockSum = sumOutStock != null ? Math.Round((decimal)sumOutStock, 2) : sumOutStock,
				RetailSum = sumOutRetail != null ? Math.Round((decimal)sumOutRetail, 2) : sumOutRetail,
				RetailMarkupPercent = sumOutPercent != null ? Math.Round((decimal)sumOutPercent, 2) : sumOutPercent,
				RetailMarkup = debugSumMarkup != null ? Math.Round((decimal)debugSumMarkup, 2) : debugSumMarkup,
				FactSum = outSumInFact != null ? Math.Round((decimal)outSumInFact, 2) : outSumInFact,
				FreeSaleSum = sumOutSale != null ? Math.Round((decimal)sumOutSale, 2) : sumOutSale,
				DiscontPercent = sumOutDiscontPercent != null && sumOutDiscontPercent != 0 ? sumOutDiscontPercent : null,
				Discont = sumOutDiscont != null && sumOutDiscont != 0 ? sumOutDiscont : null
			};
			l.Add(OutGoodsReportLine);

			var countDoc = 0;
			// For each document kind, sums its rows and adds a total row (Sort2 int.MaxValue) and
			// a header row (Sort2 -1) under the kind's Sort1. After ordering, each kind reads
			// header, rows, total.
			foreach (var docInfo in sumInDocFull)
			{
				var iSort = 0;

				decimal? sumDocSupply = 0;
				decimal? sumDocStock = 0;
				decimal? sumDocRetail = 0;
				decimal? sumDocPercent = null;
				decimal? sumDocCount = 0;
				decimal? sumDocFact = 0;
				decimal? sumDocFreeSale = null;
				decimal? sumDocSale = null;
				decimal? sumDocDiscont = 0;

				// This scan also passes over totals appended earlier, but those have an empty
				// Document and never match.
				foreach (var dataLine in l)
				{
					if (docInfo.Item1 == dataLine.Document && docInfo.Item2 == dataLine.MovementType)
					{
						if (dataLine.SupplierSum != null)
						{
							sumDocSupply = sumDocSupply + dataLine.SupplierSum;
						}

						if (dataLine.StockSum != null)
						{
							sumDocStock = sumDocStock + dataLine.StockSum;
						}

						if (dataLine.RetailSum != null)
						{
							sumDocRetail = sumDocRetail + dataLine.RetailSum;
						}

						if (dataLine.RetailMarkup != null)
						{
							sumDocCount = sumDocCount + dataLine.RetailMarkup;
						}

						if (dataLine.FactSum != null)
						{
							sumDocFact = sumDocFact + dataLine.FactSum;
						}

						if (dataLine.FreeSaleSum != null)
						{
							sumDocFreeSale = sumDocFreeSale + dataLine.FreeSaleSum;
						}

						if (dataLine.Discont != null)
						{
							sumDocDiscont = sumDocDiscont + dataLine.Discont;
						}

						// All rows of one kind share a Sort1, so the last match gives the kind's
						// position.
						iSort = dataLine.Sort1;
					}
				}

				// Unpacking rows carry a fixed 0 percent from the SQL, so their total percent
				// stays null instead of being derived.
				if (sumDocSupply != null && sumDocSupply != 0 && !docInfo.Item1.StartsWith("Распаковка"))
				{
					sumDocPercent = Math.Round(((sumDocStock - sumDocSupply) / sumDocSupply * step).Value, 2);
				}

				if (sumDocDiscont != null && sumDocRetail != null && sumDocRetail != 0)
				{
					sumDocSale = Math.Round((sumDocDiscont / sumDocRetail * step).Value, 2);
				}

				l.Add(new GoodsReportLine {
					Bold = true, Sort1 = iSort, Sort2 = int.MaxValue, MovementType = "", Counterparty = "", Document = "", Description = "   Итого по документу " + docInfo.Item1,
					SupplierSum = sumDocSupply != null ? Math.Round((decimal)sumDocSupply, 2) : null,
					StockSum = sumDocStock != null ? Math.Round((decimal)sumDocStock, 2) : null,
					RetailSum = sumDocRetail != null ? Math.Round((decimal)sumDocRetail, 2) : null,
					RetailMarkupPercent = sumDocPercent != null ? Math.Round((decimal)sumDocPercent, 2) : null,
					RetailMarkup = sumDocCount != null ? Math.Round((decimal)sumDocCount, 2) : null,
					FactSum = sumDocFact != null ? Math.Round((decimal)sumDocFact, 2) : null,
					FreeSaleSum = sumDocFreeSale != null ? Math.Round((decimal)sumDocFreeSale, 2) : null,
					DiscontPercent = sumDocSale != null && sumDocSale != 0 ? sumDocSale : null,
					Discont = sumDocDiscont != null && sumDocDiscont != 0 ? sumDocDiscont : null,
				});
				// The header has no figures; Sort2 -1 puts it above the kind's rows.
				l.Add(new GoodsReportLine {
					Bold = true, Sort1 = iSort, Sort2 = -1, MovementType = "", Counterparty = "", Document = "", Description = "   Вид движения " + docInfo.Item1
				});
				countDoc++;
			}

			// Group numbers start at 1, so counterparty groups sort after a kind's rows without a
			// counterparty, which keep Sort2 unset.
			countDoc = 1;
			// Groups are numbered in key order, that is, by document name and then counterparty
			// name.
			foreach (var counterparty in sumInCounterpartyDocFull.OrderBy(x => x.Key))
			{
				var icSort = 0;

				decimal? sumCounterSupply = 0;
				decimal? sumCounterStock = 0;
				decimal? sumCounterRetail = 0;
				decimal? sumCounterCount = 0;
				decimal? sumCounterFact = 0;
				decimal? sumCounterDiscont = 0;
				decimal? sumCounterPercent = null;
				decimal? sumCounterpartySale = null;

				foreach (var dataLine in l)
				{
					if (counterparty.Key == dataLine.Document + dataLine.Counterparty && counterparty.Value == dataLine.Counterparty)
					{
						if (dataLine.SupplierSum != null)
						{
							sumCounterSupply = sumCounterSupply + dataLine.SupplierSum;
						}

						if (dataLine.StockSum != null)
						{
							sumCounterStock = sumCounterStock + dataLine.StockSum;
						}

						if (dataLine.RetailSum != null)
						{
							sumCounterRetail = sumCounterRetail + dataLine.RetailSum;
						}

						if (dataLine.RetailMarkup != null)
						{
							sumCounterCount = sumCounterCount + dataLine.RetailMarkup;
						}

						if (dataLine.FactSum != null)
						{
							sumCounterFact = sumCounterFact + dataLine.FactSum;
						}

						if (dataLine.Discont != null)
						{
							sumCounterDiscont = sumCounterDiscont + dataLine.Discont;
						}

						icSort = dataLine.Sort1;
						// Writing the group number into each matched row keeps it together with
						// its header and total under the same Sort1 and Sort2.
						dataLine.Sort2 = countDoc;
					}
				}

				if (sumCounterSupply != null && sumCounterSupply != 0)
				{
					sumCounterPercent = (((sumCounterStock - sumCounterSupply) / sumCounterSupply) * step).Round(2);
				}

				if (sumCounterDiscont != null && sumCounterRetail != null && sumCounterRetail != 0)
				{
					sumCounterpartySale = (sumCounterDiscont / sumCounterRetail * step).Round(2);
				}

				// The total carries a DocumentDate a hundred years ahead, so date ordering within
				// the group puts it last. The header below has a null date and comes first.
				l.Add(new GoodsReportLine
				{
					Bold = true,
					Sort1 = icSort,
					Sort2 = countDoc,
					Counterparty = counterparty.Value,
					DocumentDate = DateTime.Today.AddYears(100),
					Description = "      Итого по контрагенту " + counterparty.Value,
					SupplierSum = sumCounterSupply.Round(2),
					StockSum = sumCounterStock.Round(2),
					RetailSum = sumCounterRetail.Round(2),
					RetailMarkupPercent = sumCounterPercent.Round(2),
					RetailMarkup = sumCounterCount.Round(2),
					FactSum = sumCounterFact.Round(2),
					FreeSaleSum = null,
					DiscontPercent = sumCounterpartySale != null && sumCounterpartySale != 0 ? sumCounterpartySale : null,
					Discont = sumCounterDiscont != null && sumCounterDiscont != 0 ? sumCounterDiscont : null
				});
				l.Add(new GoodsReportLine
				{
					Bold = true,
					Sort1 = icSort,
					Sort2 = countDoc,
					Counterparty = counterparty.Value,
					Description = "       " + counterparty.Value
				});
				countDoc++;
			}

			// Adds a header, a total and one row per calendar day under Sort1 18, replacing the
			// single collapsed sales row used otherwise.
			if (ShowDetailDaySales)
			{
				l.Add(new GoodsReportLine { Bold = true, Sort1 = 18, Sort2 = -1, MovementType = "", Counterparty = "", Document = "", Description = "   Вид движения Продажи по кассе" });
				var totalDays = new GoodsReportLine { Bold = true, Sort1 = 18, Sort2 = int.MaxValue, Description = "   Итого Продажи по кассе" };

				// Only the day rows from the sales branch have TypeDoc Sales at this point; their
				// Description is replaced by the short date.
				var dayList = l.Where(i => i.TypeDoc == InventoryDocType.Sales).ToList();

				foreach (var dayGoods in dayList) {
					dayGoods.Description = $"         {dayGoods.DocumentDate:d}";
					// totalDays gathers every day row through CollectSale. If FreeSaleSum is still
					// null afterwards, it is shown as 0.
					totalDays.CollectSale(dayGoods);
				}

				if (totalDays.FreeSaleSum == null)
					totalDays.FreeSaleSum = 0;
				totalDays.UpdatePercents();
				l.Add(totalDays);
				// Adds a zero row for each day from Begin through End that has no sales. For
				// example, Begin 1 March and End 3 March with sales only on the 2nd adds rows for
				// the 1st and 3rd. dayList was taken before these rows were added.
				var checkDate = Begin.Value.Date;
				while (checkDate < End.Value.AddDays(1)) {
					if (!dayList.Any(i => i.DocumentDate == checkDate)) {
						l.Add(new GoodsReportLine
						{
							Sort1 = 18, DocumentDate = checkDate, Description = $"         {checkDate:d}",
							SupplierSum = 0,
							StockSum = 0,
							FactSum = 0,
							FreeSaleSum = 0,
							RetailSum = 0,
							RetailMarkup = 0,
							TypeDoc = InventoryDocType.Sales,
						});
					}

					checkDate = checkDate.AddDays(1);
				}
			}

			// ПРИХОД heads incoming kinds 1–6, and РАСХОД at Sort1 10 heads outgoing kinds 11–18.
			l.Add(new GoodsReportLine { Bold = true, Sort1 = 0, Sort2 = 1, Description = "ПРИХОД" });
			l.Add(new GoodsReportLine { Bold = true, Sort1 = 10, Sort2 = 1, Description = "РАСХОД" });

			// Final order: section by Sort1; then header (-1), plain rows, counterparty groups (1,
			// 2, …) and total (int.MaxValue) by Sort2; then date within ties.
			return l.OrderBy(x => x.Sort1).ThenBy(x => x.Sort2).ThenBy(x => x.DocumentDate).ToList();
		}

		/// <summary>
		/// Merges the snapshot totals into the single balance row GetData returns in aggregate
		/// mode; Single throws if the list holds any other count. The markup percent is then
		/// recomputed from the merged sums, for example retail 1500 on supplier 1200 gives 25.00.
		/// When SupplierSum is not positive, the SQL value stays.
		/// </summary>
		private static void ApplySnapshoot(GoodsReportLine snapshootLine, List<GoodsReportLine> beginData)
		{
			var step = 100;
			var line = beginData.Single();
			line.Collect(snapshootLine);
			if (line.SupplierSum > 0) {
				line.RetailMarkupPercent = ((line.RetailSum - line.SupplierSum) / line.SupplierSum * step)
					.Round(2);
			}
		}

		/// <summary>
		/// Full export of every row; it returns null before the report has been generated.
		/// </summary>
		public override IResult Export()
		{
			if (Items.Value == null)
				return null;

			return Export(Items.Value);
		}

		/// <summary>
		/// Keeps only bold rows: headers, totals, balances and, when days are collapsed, the single
		/// sales row.
		/// </summary>
		public async Task ExportShortExcel()
		{
			if (Items.Value == null)
				return;

			var result = Export(Items.Value.Where(i => i.Bold));
			await ExecuteAsync(result);
		}

		/// <summary>
		/// Previews the short printed form from the same bold rows. Waybill settings are taken only
		/// for the selected addresses.
		/// </summary>
		public async Task ExportShort()
		{
			if (Items.Value == null)
				return;
			var addresses = Addresses2.Value.Where(s => s.IsSelected).Select(s => s.Item).ToArray();
			var waybillSettings = Settings.Value.Waybills.Where(x => addresses.Select(i => i.Id).Contains(x.BelongsToAddress.Id)).ToList();
			var print = new GoodsReportDocument(
				waybillSettings,
				Items.Value.Where(i => i.Bold).ToArray(),
				Begin,
				End,
				addresses);
			await PreviewAsync(print, DisplayName);
		}

		/// <summary>
		/// Builds an .xls workbook with a fixed header block in rows 1–14, column titles in row 17,
		/// one row per item, and signature lines below. Column visibility follows persisted grid
		/// settings, so hidden columns are left out and the remaining ones move left.
		/// </summary>
		private IResult Export(IEnumerable<GoodsReportLine> items)
		{
			Update();
			TableSettings.SaveView(GetView());
			var key = "GoodsReportDocumentDate.Items";
			// Detail and collapsed modes keep separate grid settings, so the lookup key follows
			// ShowDetailDaySales.
			if (ShowDetailDaySales)
				key = "GoodsReportDocumentDateDetailsDaySales.Items";
			var columnSettings = TableSettings.Persisted.Where(i => i.Key == key).FirstOrDefault().Value;

			var columns = new List<(int, string, bool)> {
				(0, "Вид движения/Контрагент/Документ", true),
				(1, "Стоимость в ценах поставщика", true),
				(2, "Стоимость в складских ценах", true),
				(3, "Наценка, %", true),
				(4, "Наценка", true),
				(5, "Стоимость в фактических ценах", true),
				(6, "Свободная продажа", true),
				(7, "Скидка/Накидка, %", true),
				(8, "Скидка/Накидка, руб", true)
			};

			// A setting whose Name equals a column title overrides that column's visibility.
			// Titles without a matching setting stay visible.
			columnSettings.ForEach(x => {
				if (columns.Any(c => c.Item2 == x.Name)) {
					var ind = columns.FindIndex(c => c.Item2 == x.Name);
					columns[ind] = (columns[ind].Item1, columns[ind].Item2, x.IsVisible);
				}
			});

			var wb = new HSSFWorkbook();
			var sheet = wb.CreateSheet("Экспорт");
			sheet.DefaultColumnWidth = 15;
			// Column 0 is kept narrow and column 1 wide, because all report text starts in column
			// 1 and descriptions land there.
			sheet.SetColumnWidth(0, 700);
			sheet.SetColumnWidth(1, 13000);
			var bold = wb.CreateFont();
			bold.Boldweight = (short)700;
			var styleBold = wb.CreateCellStyle();
			styleBold.SetFont(bold);

			var centralstyleBold = wb.CreateCellStyle();
			centralstyleBold.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
			centralstyleBold.SetFont(bold);

			var fontReport = wb.CreateFont();
			fontReport.FontHeight = 400;
			fontReport.Boldweight = (short)700;

			var styleCompany = wb.CreateCellStyle();
			styleCompany.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Top;

			var styleDate = wb.CreateCellStyle();
			styleDate.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
			styleDate.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Top;

			var styleReport = wb.CreateCellStyle();
			styleReport.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
			styleReport.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Bottom;
			styleReport.SetFont(fontReport);

			var row = sheet.CreateRow(1);
			row.SetCellValue(1, "Информационная поддержка СервисДеск 555-0100000");
			// Row.Cells lists only the cells created so far, so Cells[0] is the cell just written
			// at column 1, not column 0.
			row.Cells[0].CellStyle = styleCompany;
			var region = new NPOI.SS.Util.CellRangeAddress(1, 1, 1, 3);
			sheet.AddMergedRegion(region);

			// Selected address names are joined with newlines into the merged cell spanning
			// columns 4–8.
			var data = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Name).ToList();
			var addreses = "";
			foreach (var addr in data)
			{
				if (addreses == "")
					addreses += addr;
				else
					addreses += "\n " + addr;
			}
			row.SetCellValue(4, addreses);
			row.Cells[1].CellStyle = styleCompany;
			region = new NPOI.SS.Util.CellRangeAddress(1, 1, 4, 8);
			sheet.AddMergedRegion(region);
			row.Height = 500;

			row = sheet.CreateRow(2);
			row.SetCellValue(1, "Утверждаю");
			row.Cells[0].CellStyle = styleBold;
			region = new NPOI.SS.Util.CellRangeAddress(2, 2, 1, 6);
			sheet.AddMergedRegion(region);
			row.SetCellValue(7, "Срок представления");
			region = new NPOI.SS.Util.CellRangeAddress(2, 2, 7, 8);
			sheet.AddMergedRegion(region);

			row = sheet.CreateRow(3);
			row.SetCellValue(1, "Директор");
			region = new NPOI.SS.Util.CellRangeAddress(3, 3, 1, 6);
			sheet.AddMergedRegion(region);

			region = new NPOI.SS.Util.CellRangeAddress(3, 3, 7, 8);
			sheet.AddMergedRegion(region);

			row = sheet.CreateRow(4);
			row.SetCellValue(7, "Дата");
			row.Cells[0].CellStyle = styleDate;
			region = new NPOI.SS.Util.CellRangeAddress(4, 5, 7, 8);
			sheet.AddMergedRegion(region);

			row = sheet.CreateRow(6);
			row.SetCellValue(1, "Отчет проверил");
			row.Cells[0].CellStyle = styleBold;
			region = new NPOI.SS.Util.CellRangeAddress(6, 6, 1, 6);
			sheet.AddMergedRegion(region);
			row.SetCellValue(7, "Отчет представлен");
			region = new NPOI.SS.Util.CellRangeAddress(7, 7, 7, 8);
			sheet.AddMergedRegion(region);

			row = sheet.CreateRow(8);
			row.SetCellValue(7, "Дата");
			row.Cells[0].CellStyle = styleDate;
			region = new NPOI.SS.Util.CellRangeAddress(8, 9, 7, 8);
			sheet.AddMergedRegion(region);

			row = sheet.CreateRow(10);
			row.SetCellValue(7, "Дата составления");
			row.Cells[0].CellStyle = styleDate;
			region = new NPOI.SS.Util.CellRangeAddress(10, 10, 7, 8);
			sheet.AddMergedRegion(region);

			row = sheet.CreateRow(11);
			row.SetCellValue(7, DateTime.Now.ToString("dd.MM.yyyy"));
			row.Cells[0].CellStyle = styleDate;
			region = new NPOI.SS.Util.CellRangeAddress(11, 11, 7, 8);
			sheet.AddMergedRegion(region);

			row = sheet.CreateRow(12);
			row.SetCellValue(1, "О Т Ч Е Т");
			row.Cells[0].CellStyle = styleReport;
			row.Height = 1000;
			region = new NPOI.SS.Util.CellRangeAddress(12, 12, 1, 8);
			sheet.AddMergedRegion(region);

			row = sheet.CreateRow(13);
			row.SetCellValue(1, "о финансово-хозяйственной деятельности");
			row.Cells[0].CellStyle = centralstyleBold;
			region = new NPOI.SS.Util.CellRangeAddress(13, 13, 1, 8);
			sheet.AddMergedRegion(region);

			row = sheet.CreateRow(14);
			// The period line uses the dates as picked, without the extra day the queries add to
			// End.
			row.SetCellValue(1, $"за период с {Begin.Value.ToShortDateString()} по {End.Value.ToShortDateString()}");
			row.Cells[0].CellStyle = centralstyleBold;
			region = new NPOI.SS.Util.CellRangeAddress(14, 14, 1, 8);
			sheet.AddMergedRegion(region);

			NPOI.SS.UserModel.IRow currentRow;

			var headerStyle = wb.CreateCellStyle();
			headerStyle.SetFont(bold);
			headerStyle.BorderBottom = NPOI.SS.UserModel.BorderStyle.Medium;
			headerStyle.BorderLeft = NPOI.SS.UserModel.BorderStyle.Medium;
			headerStyle.BorderTop = NPOI.SS.UserModel.BorderStyle.Medium;
			headerStyle.BorderRight = NPOI.SS.UserModel.BorderStyle.Medium;
			headerStyle.WrapText = true;
			headerStyle.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Top;
			headerStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;

			// Rows 15 and 16 stay blank; column titles go to row 17 and data starts at 18.
			int rowCount = 17;
			// заголовок колонок
			currentRow = sheet.CreateRow(rowCount++);
			currentRow.Height = 900;
			// j counts visible columns only. A title goes to sheet column j, which is Cells[j - 1]
			// because column 0 is never written.
			for (int i = 0, j = 0; i < columns.Count(); i++) {
				if (columns[i].Item3) {
					currentRow.SetCellValue(++j, columns[i].Item2);
					currentRow.Cells[j - 1].CellStyle = headerStyle;
				}
			}

			// данные
			var data2 = items.Select((o, i) =>
			new object[] {
			o.Description,
			o.SupplierSum != null ? Math.Round((decimal)o.SupplierSum, 2) : o.SupplierSum,
			o.StockSum != null ? Math.Round((decimal)o.StockSum, 2) : o.StockSum,
			o.RetailMarkupPercent != null ? Math.Round((decimal)o.RetailMarkupPercent, 2) : o.RetailMarkupPercent,
			o.RetailMarkup != null ? Math.Round((decimal)o.RetailMarkup, 2) : o.RetailMarkup,
			o.FactSum != null ? Math.Round((decimal)o.FactSum, 2) : o.FactSum,
			o.FreeSaleSum != null ? Math.Round((decimal)o.FreeSaleSum, 2) : o.FreeSaleSum,
			o.DiscontPercent != null ? Math.Round((decimal)o.DiscontPercent, 2) : o.DiscontPercent,
			o.Discont != null ? Math.Round((decimal)o.Discont, 2) : o.Discont,
			o.Bold
			}
			);

			var boldStyle = wb.CreateCellStyle();
			boldStyle.SetFont(bold);
			boldStyle.BorderBottom = NPOI.SS.UserModel.BorderStyle.Medium;
			boldStyle.BorderLeft = NPOI.SS.UserModel.BorderStyle.Medium;
			boldStyle.BorderTop = NPOI.SS.UserModel.BorderStyle.Medium;
			boldStyle.BorderRight = NPOI.SS.UserModel.BorderStyle.Medium;
			boldStyle.WrapText = true;
			boldStyle.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Top;

			var normalStyle = wb.CreateCellStyle();
			normalStyle.BorderBottom = NPOI.SS.UserModel.BorderStyle.Medium;
			normalStyle.BorderLeft = NPOI.SS.UserModel.BorderStyle.Medium;
			normalStyle.BorderTop = NPOI.SS.UserModel.BorderStyle.Medium;
			normalStyle.BorderRight = NPOI.SS.UserModel.BorderStyle.Medium;
			normalStyle.WrapText = true;
			normalStyle.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Top;

			foreach (var values in data2)
			{
				currentRow = sheet.CreateRow(rowCount++);

				// The loop stops before index 9, so the nine values line up with the nine column
				// entries. A hidden column's value is skipped and the next visible one takes its
				// place. Null values are written as empty text.
				for (int i = 0, j = 0; i < values.Length - 1; i++) {
					if (columns[i].Item3) {
						currentRow.SetCellValue(j + 1, values[i] ?? "");
						// Bold rows such as headers, totals and balances get the bold bordered
						// style; the rest get the plain bordered style.
						if ((bool)values[9]) {
							currentRow.Cells[j].CellStyle = boldStyle;
						} else {
							currentRow.Cells[j].CellStyle = normalStyle;
						}
						j++;
					}
				}
			}

			// One blank row separates the table from the signature block.
			rowCount++;

			currentRow = sheet.CreateRow(rowCount++);
			currentRow.SetCellValue(1, "Приложение _______________ документов");
			// rowCount has already moved past the row just created, hence rowCount - 1 for the
			// merge.
			region = new NPOI.SS.Util.CellRangeAddress(rowCount - 1, rowCount - 1, 1, 8);
			sheet.AddMergedRegion(region);
			rowCount++;

			currentRow = sheet.CreateRow(rowCount++);
			currentRow.SetCellValue(1, "Отчет с документами принял и проверил\r\n______________________________      _____________________________     ___________________________________");
			region = new NPOI.SS.Util.CellRangeAddress(rowCount - 1, rowCount - 1, 1, 8);
			sheet.AddMergedRegion(region);

			var entityStyle = wb.CreateCellStyle();
			entityStyle.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Top;
			entityStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
			currentRow = sheet.CreateRow(rowCount++);
			currentRow.SetCellValue(2, "(должность)");
			region = new NPOI.SS.Util.CellRangeAddress(rowCount - 1, rowCount - 1, 2, 3);
			sheet.AddMergedRegion(region);
			currentRow.Cells[0].CellStyle = entityStyle;
			currentRow.SetCellValue(4, "(подпись)");
			region = new NPOI.SS.Util.CellRangeAddress(rowCount - 1, rowCount - 1, 4, 5);
			sheet.AddMergedRegion(region);
			currentRow.Cells[1].CellStyle = entityStyle;
			currentRow.SetCellValue(6, "(расшифровка подписи)");
			region = new NPOI.SS.Util.CellRangeAddress(rowCount - 1, rowCount - 1, 6, 7);
			sheet.AddMergedRegion(region);
			currentRow.Cells[2].CellStyle = entityStyle;
			rowCount++;

			currentRow = sheet.CreateRow(rowCount++);
			currentRow.SetCellValue(1, "Материально ответственное лицо\r\n______________________________      _____________________________     ___________________________________");
			region = new NPOI.SS.Util.CellRangeAddress(rowCount - 1, rowCount - 1, 1, 8);
			sheet.AddMergedRegion(region);

			currentRow = sheet.CreateRow(rowCount++);
			currentRow.SetCellValue(2, "(должность)");
			region = new NPOI.SS.Util.CellRangeAddress(rowCount - 1, rowCount - 1, 2, 3);
			sheet.AddMergedRegion(region);
			currentRow.Cells[0].CellStyle = entityStyle;
			currentRow.SetCellValue(4, "(подпись)");
			region = new NPOI.SS.Util.CellRangeAddress(rowCount - 1, rowCount - 1, 4, 5);
			sheet.AddMergedRegion(region);
			currentRow.Cells[1].CellStyle = entityStyle;
			currentRow.SetCellValue(6, "(расшифровка подписи)");
			region = new NPOI.SS.Util.CellRangeAddress(rowCount - 1, rowCount - 1, 6, 7);
			sheet.AddMergedRegion(region);
			currentRow.Cells[2].CellStyle = entityStyle;

			return ExcelExporter.Export(wb);
		}

		/// <summary>
		/// Previews the full printed report with every row, including day and document detail.
		/// </summary>
		public async Task TruePrint()
		{
			if (Items.Value == null)
				return;
			var addresses = Addresses2.Value.Where(s => s.IsSelected).Select(s => s.Item).ToArray();
			var waybillSettings = Settings.Value.Waybills.Where(x => addresses.Select(i => i.Id).Contains(x.BelongsToAddress.Id)).ToList();
			var print = new GoodsReportDocument(
				waybillSettings,
				Items.Value.ToArray(),
				Begin,
				End,
				addresses);
			await PreviewAsync(print, DisplayName);
		}

		/// <summary>
		/// Starts TruePrint without awaiting it, hands the task to Util.LogResult and returns null;
		/// TruePrint opens the preview itself.
		/// </summary>
		public override PrintResult Print()
		{
			if (Items.Value == null)
				return null;

#pragma warning disable 4014
			Util.LogResult(TruePrint());
#pragma warning restore 4014
			return null;
		}

		public void ShowEnter()
		{
			// CanShowEnter follows CurrentItem and is true only for a row with both a document
			// type and an id.
			if (!CanShowEnter)
				return;
			EnterItems();
		}

		/// <summary>
		/// Repeats the check because this method is public and can be reached without ShowEnter.
		/// The row's Id and TypeDoc come from the SQL branch that produced it, and the shell opens
		/// that document.
		/// </summary>
		public void EnterItems()
		{
			if (!CurrentItem.Value.TypeDoc.HasValue || !CurrentItem.Value.Id.HasValue)
				return;
			var id = CurrentItem.Value.Id.Value;
			Shell.OpenDoc(id, CurrentItem.Value.TypeDoc.Value);
		}
	}
}
