/*
 * Reports stock that has sat without movement: positive-quantity rows received before today minus
 * DateCount, for the selected addresses, each joined with the latest receipt of the same product
 * at that address and with its product group name. The constructor merges reload, filter, search,
 * priority and address-selection changes into one stream that reruns LoadData via RxQuery into
 * Items. Each Items value is turned into a one-row total in Stat. Print and Export both use only
 * rows whose Print flag is set. UnsoldGoodsLine serves both as a report row and as the total row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using Common.Tools;
using Dapper;
using NHibernate;
using NPOI.HSSF.UserModel;
using ReactiveUI;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class UnsoldGoodsReport : SlimScreen, IPrintable
	{
		public UnsoldGoodsReport()
		{
			SearchBehavior = new SearchBehavior(this, 3);
			DisplayName = "Отчет по товарам без движения";
			// Default cutoff is 30 days before today.
			DateCount.Value = 30;
			Addresses2.Value = new List<Selectable<Address>>();

			Observable.Merge(DbReloadToken,
				DateCount.Changed(),
				ControlBatch.Changed(),
				SearchBehavior.ActiveSearchTerm.Changed(),
				PrioritySearchValue.Changed(),
				Addresses2.SelectMany(x => x?.Select(p => p.Changed()).Merge() ?? Observable.Empty<EventPattern<PropertyChangedEventArgs>>()))
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, LoadData, ErrorHanding.None))
				.Subscribe(Items);
			// Stat holds a single total row, or null while Items is null.
			Items.Select(x => UnsoldGoodsLine.MakeTotal(x)).Subscribe(Stat);
		}

		public SearchBehavior SearchBehavior { get; set; }
		public NotifyValue<int?> PrioritySearchValue { get; set; }
		public NotifyValue<int> DateCount { get; set; }
		public NotifyValue<IList<Selectable<Address>>> Addresses2 { get; set; }
		public NotifyValue<List<UnsoldGoodsLine>> Items { get; set; }
		public NotifyValue<List<UnsoldGoodsLine>> Stat { get; set; }
		public NotifyValue<bool> ControlBatch { get; set; }

		public override Task Load()
		{
			Addresses2.Value = Addresses.Select(x => new Selectable<Address>(x)).ToList();
			return null;
		}


		public List<UnsoldGoodsLine> LoadData(IStatelessSession session)
		{
			var result = new List<UnsoldGoodsLine>();
			var sql = "";
			var ids = new uint[0];
			// A non-empty address list with nothing ticked returns an empty result without
			// touching the database; a null or empty list leaves ids empty.
			if (Addresses2.Value != null && Addresses2.Value.Count > 0) {
				ids = Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Id).ToArray();
				if (ids.Length == 0) {
					return result;
				}
			}
			var conditions = new List<string>();
			// The cutoff is today minus DateCount: with DateCount 30 on 31 March, @date is 1
			// March, and only stock received before that day is listed.
			var args = new Dictionary<string, object> {
				{ "date", DateTime.Today.Date.AddDays(-DateCount) },
				{ "addresses", ids },
			};
			var search = "";

			var term = SearchBehavior.ActiveSearchTerm.Value;
			if (!string.IsNullOrEmpty(term)) {
				// The search goes into HAVING after the GROUP BY, matching the term anywhere in
				// the product name or group name because of the surrounding % wildcards.
				search = "having (s.Product like @term or i.group_name like @term)";
				args.Add("term", "%" + term + "%");
			}

			if (ControlBatch.Value)
				conditions.Add("s.control_batch = 1");

			// The joined conditions get a leading " and " so they append to the fixed WHERE
			// clause; with no conditions nothing is appended.
			var cond = conditions.Implode(" and ");
			if (!String.IsNullOrEmpty(cond)) {
				cond = " and " + cond;
			}

			// The temporary table stores, per address and product, the latest DocumentDate among
			// Status 0 stock rows; it is dropped first so a rerun on the same connection can
			// recreate it. The main query joins back to Stocks on that date to fetch the last
			// receipt's quantity, sum, date and waybill. Group names come either from a direct
			// product match or through the product's catalog, with a null producer matching any
			// producer. GROUP BY s.id keeps one row per stock record when several group or
			// last-receipt rows match.
			sql = $@"
drop table if exists TempStockMaxDate;
create temporary table TempStockMaxDate
(
	AddressId integer,
	ProductId CHAR(36),
	Date DATETIME,
	primary key (AddressId, ProductId, Date)
);

insert into TempStockMaxDate
Select
	s.AddressId,
	s.ProductGuidId as ProductId,
	max(s.DocumentDate) as Date
From Stocks s
where s.Status = 0
group by s.AddressId, s.ProductGuidId;

Select
	-- Идентификатор адреса
	s.AddressId,
	-- Адрес
	IF(a.pharm_code IS NOT NULL, CONCAT(a.pharm_code, ' ', a.Name), a.Name) as AddressName,
	s.ProductGuidId as ProductId,
	-- Наименование товара
	s.Product,
	s.ProducerId,
	-- Производитель
	s.Producer,
	-- Срок годности
	s.Exp,
	-- Дата прихода
	s.DocumentDate as Date,
	-- Остаток товара: количество
	s.Quantity as RestQuantity,
	-- Остаток товара: сумма розн.
	Round(s.Quantity * s.RetailCost, 2) as RestRetailSum,
	-- Последний приход: количество
	sl.Quantity as LastInQuantity,
	-- Последний приход: сумма розн.
	Round(sl.Quantity * sl.RetailCost, 2) as LastInRetailSum,
	-- Последний приход: дата прихода
	sl.DocumentDate as LastInDate,
	-- Последний приход: номер накладной
	sl.WaybillNumber as LastInWaybillNumberDoc,
	s.SerialNumber,
	s.SupplierFullName,
	s.RetailCost,
	s.control_batch,
	i.group_name
From Stocks s
	Join Addresses a on a.Id = s.AddressId
	left join TempStockMaxDate sm on sm.AddressId = s.AddressId
		and sm.ProductId = s.ProductGuidId
	left join Stocks sl on sm.AddressId = sl.AddressId
		and sm.ProductId = sl.ProductGuidId
		and sm.Date = sl.DocumentDate
	left join (
		select i.product_id, i.producer_id, g.name as group_name
		from product_group_items i
			join product_groups g on g.id = i.group_id
		where i.product_id is not null
		union
		select p.GuidId as product_id, i.producer_id, g.name as group_name
		from product_group_items i
			join catalogs c on c.GuidId = i.catalog_id
				join products p on p.CatalogGuidId = c.GuidId
			join product_groups g on g.id = i.group_id
		where i.product_id is null
	) as i on s.ProductGuidId = i.product_id and (i.producer_id is null or i.producer_id = s.ProducerId)
Where s.Status = 0
	and s.Quantity > 0
	and s.DocumentDate < @date
	and a.Id in @addresses
	{cond}
group by s.id
{search}";

			var rows = session.Connection.Query<UnsoldGoodsLine>(sql, args).ToList();
			// Priority is computed in memory on the fetched rows, so the priority filter below is
			// applied client-side after the SQL query.
			Priority.CalculatePriority(session, rows);

			if (PrioritySearchValue.HasValue)
				rows = rows.Where(i => i.Priority == PrioritySearchValue.Value).ToList();

			return rows;
		}

		public override PrintResult Print()
		{
			// Rows as currently shown in the view are preferred, so printing follows its sorting
			// and filtering; Items is the fallback.
			var items = GetItemsFromView<UnsoldGoodsLine>("Items") ?? Items.Value;
			var printItems = items.Where(x => x.Print).ToArray();
			// The document receives the same cutoff date as the query and the names of the ticked
			// addresses.
			var document = new UnsoldGoodsReportDocument(printItems, DateTime.Today.Date.AddDays(-DateCount),
				Addresses2.Value.Where(x => x.IsSelected).Select(x => x.Item.Name).ToArray());
			// The preview runs as a coroutine started here, and the method itself returns null.
			Coroutine.BeginExecute(Preview(DisplayName, document).GetEnumerator());
			return null;
		}

		public override IResult Export()
		{
			var headers = new[] {
				"№ п/п", "Адрес", "Наименование товара", "Производитель", "Срок годности",
				"Дата прихода", "Остаток товара: количество", "Остаток товара: сумма розн.",
				"Последний приход: количество", "Последний приход: сумма розн.", "Последний приход: дата прихода",
				"Последний приход: номер накладной"
			};
			// Rows are ordered by address, then receipt date; the Select index is zero-based, so
			// ++i numbers them from 1. Each array follows the header order.
			var rows = Items.Value.Where(x => x.Print).OrderBy(x => x.AddressName).ThenBy(x => x.Date)
				.Select((o, i) => new object[] {
					++i,
					o.AddressName,
					o.Product,
					o.Producer,
					o.Exp?.ToString("d"),
					o.Date,
					o.RestQuantity,
					o.RestRetailSum,
					o.LastInQuantity,
					o.LastInRetailSum,
					o.LastInDate,
					o.LastInWaybillNumberDoc
				});
			var excelBook = ExcelExporter.ExportTable(headers, rows, 5);
			return ExcelExporter.Export(excelBook);
		}
	}

	/// <summary>
	/// Both a report row filled from the query columns and, through the list constructor, the total
	/// row.
	/// </summary>
	public class UnsoldGoodsLine : BaseNotify, IHasPriority
	{
		/// <summary>
		/// Starts true, so every row is printed and exported until the user unticks it.
		/// </summary>
		private bool _print = true;

		public bool Print
		{
			get => _print;
			set
			{
				OnPropertyChanged(ref _print, value, "Print");
			}
		}

		public uint? AddressId { get; set; }
		public string AddressName { get; set; }
		public Guid? ProductId { get; set; }
		public string Product { get; set; }
		public uint? ProducerId { get; set; }
		public string Producer { get; set; }
		public DateTime? Exp { get; set; }
		public DateTime? Date { get; set; }
		public decimal RestQuantity { get; set; }
		public decimal RestRetailSum { get; set; }
		public decimal? LastInQuantity { get; set; }
		public decimal? LastInRetailSum { get; set; }
		public DateTime? LastInDate { get; set; }
		public string LastInWaybillNumberDoc { get; set; }
		public string SupplierFullName { get; set; }
		public string SerialNumber { get; set; }
		public decimal RetailCost { get; set; }
		[Style(Description = "Контролировать партию")]
		public bool ControlBatch { get; set; }
		public int? Priority { get; set; }
		public string GroupName { get; set; }

		public UnsoldGoodsLine()
		{
		}

		/// <summary>
		/// The total row carries the ИТОГО label and sums only the rest quantity and rest retail
		/// sum; every other field keeps its default.
		/// </summary>
		public UnsoldGoodsLine(List<UnsoldGoodsLine> items)
		{
			AddressName = "ИТОГО";
			RestQuantity = items.Sum(x => x.RestQuantity);
			RestRetailSum = items.Sum(x => x.RestRetailSum);
		}

		public static List<UnsoldGoodsLine> MakeTotal(List<UnsoldGoodsLine> items)
		{
			if (items == null)
				return null;
			return new List<UnsoldGoodsLine> {
				new UnsoldGoodsLine(items)
			};
		}
	}
}
