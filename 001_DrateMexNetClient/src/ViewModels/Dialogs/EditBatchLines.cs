/*
 * Builds an editable list of items to reorder for a set of addresses. The list is worked out from
 * stock levels, reorder thresholds, marketing and mandatory assortment, recent orders and supplier
 * rejects. The constructor sets up two reactive chains. Throttled changes of Filter or
 * WithProducer, or a database reload token, run ReloadItems and push the full result into _items.
 * Throttled changes of _items or SearchText then filter that full list by name and reset the bound
 * Items collection. ReloadItems delegates to the static LoadItems, which runs one multi-statement
 * SQL script and turns its rows into BatchLine objects. OK asks for confirmations and clears
 * WasCancelled before closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using Common.Tools;
using Dapper;
using Humanizer;
using NHibernate;
using NHibernate.Linq;
using ReactiveUI;
using static System.Reactive.Linq.Observable;
using Address = DrateMex.Net.Client.Models.Address;
using IoC = Caliburn.Micro.IoC;
using Order = DrateMex.Net.Client.Models.Order;
using Timer = System.Timers.Timer;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class EditBatchLines : SlimScreen, ICancelable, IEditor
	{
		/// <summary>
		/// Addresses the list is built for, fixed at construction and passed to every reload.
		/// </summary>
		private uint[] _addressIds;
		/// <summary>
		/// Number of orders for these addresses that are not frozen and have Send set, refreshed on
		/// each reload and shown in the warning in OK.
		/// </summary>
		private int _countOrdered;
		/// <summary>
		/// Unfiltered result of the last reload; Items is always rebuilt from this, so rows removed
		/// from Items come back on the next search or reload.
		/// </summary>
		private NotifyValue<List<BatchLine>> _items { get; set; } = new NotifyValue<List<BatchLine>>();

		/// <summary>
		/// WasCancelled starts true so that any way of closing other than OK reports cancellation.
		/// WithProducer gets its default of true before Persist binds it to the stored key.
		/// </summary>
		public EditBatchLines(uint[] addressesIds)
		{
			DisplayName = "Редактирование файла дефектуры";
			WasCancelled = true;
			WithProducer.Value = true;
			this.Persist(WithProducer, "EBL_WithProducer");

			_addressIds = addressesIds;
			Filter.Value = ProductFilter.All;
			// Filter and producer toggles are throttled by FilterUpdateTimeout so quick toggling
			// causes one reload, while a reload token triggers one at once; each trigger runs
			// ReloadItems through RxQuery and the resulting list becomes _items.
			Throttle(Filter.Changed().Merge(WithProducer.Changed()), Consts.FilterUpdateTimeout, UiScheduler)
				.Merge(DbReloadToken.Cast<object>())
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, ReloadItems, ErrorHanding.None))
				.Subscribe(_items);

			// Both a new item list and a new search term rebuild the visible rows, throttled by
			// ScrollLoadTimeout on the UI scheduler so typing doesn't refilter on every key.
			_items.Changed()
				.Merge(SearchText.Changed())
				.Throttle(Consts.ScrollLoadTimeout, UiScheduler)
				.Subscribe(_ =>
				{
					var term = SearchText.Value;
					// An empty term keeps every row; otherwise a row stays if either synonym
					// contains the term, ignoring case. A null synonym makes its lifted comparison
					// false, so that field simply doesn't match.
					var itemsValue = _items.Value?.Where(x => string.IsNullOrEmpty(term)
						|| x.ProductSynonym?.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0
						|| x.ProducerSynonym?.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
					Items.Reset(itemsValue);
				});
		}

		public bool WasCancelled { get; private set; }
		public ReactiveCollection<BatchLine> Items { get; } = new ReactiveCollection<BatchLine>();
		public NotifyValue<BatchLine> CurrentItem { get; }
		public List<BatchLine> SelectedItems { get; set; } = new List<BatchLine>();
		public NotifyValue<ProductFilter> Filter { get; } = new NotifyValue<ProductFilter>();
		public NotifyValue<bool> WithProducer { get; set; }
		public NotifyValue<string> SearchText { get; set; }

		/// <summary>
		/// Reads the threshold settings, loads the lines and recounts the orders that OK would
		/// freeze. Runs on whatever session RxQuery supplies.
		/// </summary>
		public List<BatchLine> ReloadItems(IStatelessSession s)
		{
			// When mandatory assortment is switched off the threshold is 0, and LoadItems then
			// leaves out the whole mandatory block.
			var thresholdQuantity = Settings.Value.ADRMandatory ? Settings.Value.ADRMandatoryQuantity : 0;
			var delta = Settings.Value.ADRAnalyzeOrderDays;
			var waybillDays = Settings.Value.ADRWaybillDays;

			var items = LoadItems(s, _addressIds, thresholdQuantity, Settings.Value.ADRMarketing, delta, waybillDays, Filter.Value, WithProducer.Value);

			_countOrdered = s.Query<Order>()
				.Count(x => !x.Frozen && x.Send && _addressIds.Contains(x.Address.Id));

			// An empty result still returns the empty list, so the grid is cleared as well as the
			// user being warned.
			if (!items.Any())
				Manager.Warning("Нет позиций для заказа!");

			return items;
		}

		/// <summary>
		/// Produces the order lines by running one SQL script that rebuilds work tables and ends in
		/// a single SELECT. Each row is then paired with its address, product and producer
		/// entities. Quantities in the result are the suggested amounts still to order, after
		/// recent orders and rejects are taken into account.
		/// </summary>
		public static List<BatchLine> LoadItems(IStatelessSession db,
			uint[] addressIds,
			uint mandatoryQuantity,
			bool marketing,
			uint delta,
			uint waybillDays,
			ProductFilter filter = ProductFilter.All,
			bool withProducer = true)
		{
			// With no addresses nothing can match, so the database is not touched at all.
			if (addressIds.Length == 0)
				return new List<BatchLine>();
			var result = new List<BatchLine>();

			// Cut-off for counting stock with status 1; for example, with waybillDays 3 and today
			// the 10th, only such stock dated the 7th or later counts.
			var waybillDate = SystemTime2.Today().AddDays(-waybillDays);

			// Dapper expands the addressIds array into the list used by every "IN @addressIds";
			// optional blocks add their own parameters below.
			var sqlParams = new Dictionary<string, object> {
				{"addressIds", addressIds},
				{"delta", delta},
				{"waybillDate", waybillDate},
			};

			// The script first drops the work tables so that repeated runs on the same database
			// start from empty tables. Supplier lists cover sent orders and saved orders within
			// delta days, concatenated per product and per product plus producer. Stock is summed
			// per product, address and producer in units of Quantity/Multiplicity, rounded. Hidden
			// or custom catalog items and internet-order stock are excluded. Status-1 stock counts
			// only when the later of waybill date and WriteTime reaches waybillDate; in MySQL
			// GREATEST returns NULL when an argument is NULL, so such stock with no matching
			// waybill is left out. tmpMinimumRedues collects candidate rows from every category
			// below.
			var mainQuery = @"
DROP TABLE IF EXISTS tmpMinimumRedues;
DROP TABLE IF EXISTS tmpStocks;
DROP TABLE IF EXISTS tmpStocksWithoutProducer;
DROP TABLE IF EXISTS tmpOrder;
DROP TABLE IF EXISTS tmpOrderWithoutProducer;
DROP TABLE IF EXISTS tmpReject;
DROP TABLE IF EXISTS tmpRejectWithoutProducer;
DROP TABLE IF EXISTS tmpMaxMinimumRedues;
DROP TABLE IF EXISTS tmpbatchlines;
DROP TABLE IF EXISTS tmpSuppliers;
DROP TABLE IF EXISTS tmpSuppliersWithoutProducer;

-- список поставщиков для конкретного товара (с учетом производителя)
CREATE TABLE tmpSuppliers AS
SELECT ProductGuidId, ProducerId, group_concat(concat(' ', SupplierName, ''))  AS SupplierNames
FROM (
  SELECT DISTINCT prod.GuidId AS ProductGuidId, sol.ProducerId AS ProducerId, p.SupplierName AS SupplierName
  FROM sentorders so
    INNER JOIN prices p ON p.PriceId = so.PriceId
    INNER JOIN sentorderlines sol ON sol.ServerOrderId = so.ServerId
    INNER JOIN products prod ON prod.Id = sol.ProductId
  WHERE so.SentOn >= ADDDATE(CURDATE(), INTERVAL - @delta DAY)
UNION
   SELECT DISTINCT prod.GuidId AS ProductGuidId, ol.ProducerId AS ProducerId,  p.SupplierName AS SupplierName
  FROM orders o
    INNER JOIN prices p ON p.PriceId = o.PriceId
    INNER JOIN orderlines ol ON ol.OrderId = o.Id
    INNER JOIN products prod ON prod.Id = ol.ProductId
  WHERE o.SavePriceDate >= ADDDATE(CURDATE(), INTERVAL - @delta DAY)
  ) t
GROUP BY ProductGuidId, ProducerId;

-- список поставщиков для товара (без учета производителя)
CREATE TABLE tmpSuppliersWithoutProducer AS
SELECT ProductGuidId, group_concat(concat(' ', SupplierName, ''))  AS SupplierNames
FROM (
  SELECT DISTINCT prod.GuidId AS ProductGuidId, p.SupplierName AS SupplierName
  FROM sentorders so
    INNER JOIN prices p ON p.PriceId = so.PriceId
    INNER JOIN sentorderlines sol ON sol.ServerOrderId = so.ServerId
    INNER JOIN products prod ON prod.Id = sol.ProductId
  WHERE so.SentOn >= ADDDATE(CURDATE(), INTERVAL - @delta DAY)
UNION
   SELECT DISTINCT prod.GuidId AS ProductGuidId, p.SupplierName AS SupplierName
  FROM orders o
    INNER JOIN prices p ON p.PriceId = o.PriceId
    INNER JOIN orderlines ol ON ol.OrderId = o.Id
    INNER JOIN products prod ON prod.Id = ol.ProductId
  WHERE o.SavePriceDate >= ADDDATE(CURDATE(), INTERVAL -@delta DAY)
  ) t
GROUP BY ProductGuidId;

-- получаем остатки
CREATE TABLE tmpStocks AS
SELECT ROUND(sum(ifnull(s.Quantity / s.Multiplicity, 0)), 0) quantity, s.ProductGuidId, s.AddressId, s.ProducerId, MAX(s.Barcode) barcode
  FROM  stocks s
    JOIN catalogs c ON s.CatalogGuidId = c.GuidId
    LEFT JOIN waybills w ON s.WaybillGuidId = w.Id AND w.status = 0
  WHERE s.quantity > 0
    AND c.Hidden = 0 and c.Custom = 0
    AND s.AddressId IN @addressIds
    AND s.InternetOrderId IS NULL
    AND (s.Status != 1 OR (s.Status = 1 AND GREATEST(w.DocumentDate, WriteTime) >= @waybillDate))
GROUP BY s.ProductGuidId, s.AddressId, s.ProducerId;

ALTER TABLE tmpStocks
ADD INDEX IDX_tmpStocks (ProductGuidId, AddressId, ProducerId);
ALTER TABLE tmpStocks
ADD INDEX IDX_tmpStocks_barcode (AddressId, barcode);

-- остатки без учета производителя
CREATE TABLE tmpStocksWithoutProducer AS
SELECT sum(s.Quantity) quantity, s.ProductGuidId, s.AddressId
  FROM  tmpStocks s
GROUP BY s.ProductGuidId, s.AddressId;

ALTER TABLE tmpStocksWithoutProducer
ADD INDEX IDX_tmpStocksWithoutProducer (ProductGuidId, AddressId);

-- Формируем промежуточную таблицу заказов, в которую будут сохранены заказываемые позиции по всем категориям
CREATE TABLE tmpMinimumRedues (
  addressId int(10) UNSIGNED DEFAULT NULL,
  Barcode bigint(20) UNSIGNED DEFAULT NULL,
  ProductGuidId char(36) DEFAULT NULL,
  ProducerId int(10) UNSIGNED DEFAULT NULL,
  Count INT(10) NOT NULL DEFAULT 0,
  Comment varchar(255)
)
CHARACTER SET cp1251,
COLLATE cp1251_general_ci;
";

			// Marketing items are topped up to marketingQuantity. The first insert matches stock
			// by product plus producer, or by barcode; the second covers promotion items with
			// neither, matched against stock summed across producers. Addresses are joined without
			// a condition and narrowed by the IN filter. With quantity 2, stock 0 gives 2 and
			// stock 1 gives 1; stock 2 or more adds nothing.
			if (marketing) {
				mainQuery += @"
-- Добавляем маркетинговый ассортимент - вначале добавляем с учетом производиеля или наличия штрих-кода
INSERT INTO tmpMinimumRedues(addressId, Barcode, ProductGuidId, ProducerId, Count, Comment)
SELECT a.Id addressId,
  mp.Barcode,
  mp.ProductGuidId,
  mp.ProducerId,
  @marketingQuantity - IFNULL(s.quantity, 0) count,
  'Бездефектурное наличие' Comment
FROM mpromotions m
  JOIN mpromotionsproducts mp ON mp.PromotionId = m.Id
  JOIN addresses a
    LEFT JOIN tmpStocks s ON s.AddressId = a.Id AND ((s.ProductGuidId = mp.ProductGuidId AND s.ProducerId = mp.ProducerId) OR s.barcode = mp.Barcode)
WHERE m.promotion_type IN (2, 11)
  AND (mp.ProducerId IS NOT NULL
     OR mp.Barcode IS NOT NULL)
  AND a.Id IN @addressIds
  AND @marketingQuantity > ifnull(s.Quantity, 0);

-- Добавляем маркетинговый ассортимент - уже без учета производителя
INSERT INTO tmpMinimumRedues(addressId, Barcode, ProductGuidId, ProducerId, Count, Comment)
SELECT a.Id addressId,
  mp.Barcode,
  mp.ProductGuidId,
  NULL ProducerId,
  @marketingQuantity - IFNULL(s.quantity, 0) count,
  'Бездефектурное наличие' Comment
FROM mpromotions m
  JOIN mpromotionsproducts mp ON mp.PromotionId = m.Id
  JOIN addresses a
    LEFT JOIN tmpStocksWithoutProducer s ON s.AddressId = a.Id AND s.ProductGuidId = mp.ProductGuidId
WHERE m.promotion_type IN (2, 11)
  AND mp.ProducerId IS NULL
  AND mp.Barcode IS NULL
  AND a.Id IN @addressIds
  AND @marketingQuantity > ifnull(s.Quantity, 0);";

				// The parameter is only supplied when the marketing block is part of the script,
				// since no other statement uses it.
				sqlParams.Add("marketingQuantity", 2);
			}

			// Mandatory catalog items are compared with stock summed across producers and topped
			// up to the threshold. For example, threshold 3 and stock 1 gives a count of 2.
			if (mandatoryQuantity > 0) {
				mainQuery += @"
-- Добавляем обязательный ассортимент (он добавляется без учета производителя)
INSERT INTO tmpMinimumRedues(addressId, ProductGuidId, Count, Comment)
SELECT a.Id AddressId,
  p.GuidId ProductId,
  @thresholdQuantity - ifnull(s.Quantity,0) Count,
  'Обязательный ассортимент' Comment
FROM catalogs c
  JOIN products p ON c.GuidId = p.CatalogGuidId
  JOIN addresses a
    LEFT JOIN tmpStocksWithoutProducer s on s.AddressId = a.Id AND s.ProductGuidId = p.GuidId
WHERE c.MandatoryList = 1
  AND c.Hidden = 0 and c.Custom = 0
  AND p.Hidden = 0 and p.Custom = 0
  AND a.Id IN @addressIds
  AND @thresholdQuantity > ifnull(s.Quantity,0);";

				sqlParams.Add("thresholdQuantity", mandatoryQuantity);
			}

			// Reference entries with a producer are checked against that producer's stock, and
			// entries without one against the product's total stock. A row is added when
			// ThresholdQuantity exceeds stock, and its count is OrderQuantity minus stock. For
			// example, threshold 5, order quantity 10 and stock 4 give 6.
			if (withProducer) {
				mainQuery +=
					@"
-- Добавляем справочник неснижаемых остатков - позиции у которых указан производитель
INSERT INTO tmpMinimumRedues(addressId, ProductGuidId, ProducerId, Count, Comment)
SELECT m.AddressId,
  m.ProductId,
  m.ProducerId,
  m.OrderQuantity - ifnull(s.Quantity ,0) Count,
  'По справочнику' Comment
FROM minimumresidues m
  LEFT JOIN tmpStocks s ON s.AddressId = m.AddressId AND s.ProductGuidId = m.ProductId AND s.ProducerId = m.ProducerId
WHERE m.ProducerId IS NOT NULL
  AND m.AddressId in @addressIds
  AND m.Hidden = 0
  AND m.ThresholdQuantity > ifnull(s.Quantity,0);

-- Добавляем справочник неснижаемых остатков - позиции у которых НЕ указан производитель
INSERT INTO tmpMinimumRedues(addressId, ProductGuidId, Count, Comment)
SELECT m.AddressId,
  m.ProductId,
  m.OrderQuantity - ifnull(s.Quantity ,0) Count,
  'По справочнику' Comment
FROM minimumresidues m
  LEFT JOIN tmpStocksWithoutProducer s ON s.AddressId = m.AddressId AND s.ProductGuidId = m.ProductId
WHERE m.ProducerId IS NULL
  AND m.AddressId in @addressIds
  AND m.Hidden = 0
  AND m.ThresholdQuantity > ifnull(s.Quantity,0);";
			}
			else {
				// Ignoring producers, all reference entries for a product and address are summed.
				// Here the sum of OrderQuantity, not ThresholdQuantity, is compared with total
				// stock: entries of 4 and 3 with stock 5 give a count of 2.
				mainQuery +=
					@"
-- Добавляем справочник неснижаемых остатков - без учета производителя
INSERT INTO tmpMinimumRedues(addressId, ProductGuidId, Count, Comment)
SELECT m.AddressId,
  m.ProductId,
  sum(m.OrderQuantity) - ifnull(s.Quantity ,0) Count,
  'По справочнику' Comment
FROM minimumresidues m
  LEFT JOIN tmpStocksWithoutProducer s ON s.AddressId = m.AddressId AND s.ProductGuidId = m.ProductId
WHERE m.AddressId in @addressIds
  AND m.Hidden = 0
GROUP BY m.AddressId,  m.ProductId, s.Quantity
HAVING sum(m.OrderQuantity) > ifnull(s.Quantity ,0);";
			}

			// Orders count as lines created within delta days, plus sent lines that have no
			// waybill link. A reject counts its own Count when non-zero, otherwise sent count
			// minus ordered; for example, sent 10 and ordered 7 gives 3. Candidates sharing
			// address, barcode, product and producer are merged by taking the largest count and
			// joining their comments. Rows with a producer are then joined to per-producer orders,
			// rejects, suppliers and stock. Rows without one are joined to the per-product totals.
			// The final SELECT aliases columns to match BatchLineSource and sorts by product name,
			// producer name and barcode.
			mainQuery += @"
ALTER TABLE tmpMinimumRedues
ADD INDEX IDX_tmpminimumredues (addressId, ProductGuidId, ProducerId);

-- ранее сформированные заказы
CREATE TABLE tmpOrder AS
SELECT o.GuidId ProductGuidId, o.ProducerId, o.AddressId, SUM(o.Count) Count
FROM (
  -- Вычисляем подготовленные заказы
  select p.GuidId, ol.ProducerId, o.AddressId, ol.Count
  from orderlines ol
    join orders o on ol.OrderId = o.Id
      join Products p on p.id = ol.ProductId
  where 1 = 1
    and o.AddressId in @addressIds
    and o.CreatedOn >  ADDDATE(CURDATE(), INTERVAL -@delta DAY)

  UNION ALL

  -- Отправленные заказы, но по которым не получено накладной
  select p.GuidId, l.ProducerId, o.AddressId, l.Count
  from SentOrderLines l
    join SentOrders o on o.id = l.OrderId
      join Products p on p.id = l.ProductId
    left join WaybillOrders wo on wo.OrderLineId = l.Id
  where wo.OrderLineId is null
    and o.AddressId in @addressIds
  	and o.CreatedOn >  ADDDATE(CURDATE(), INTERVAL -@delta DAY)
  ) o
GROUP BY o.GuidId, o.ProducerId, o.AddressId;

ALTER TABLE tmpOrder
ADD INDEX IDX_tmpOrder (addressId, ProductGuidId, ProducerId);

-- заказы без учета производителя
CREATE TABLE tmpOrderWithoutProducer AS
SELECT sum(o.Count) Count, o.ProductGuidId, o.AddressId
  FROM  tmpOrder o
GROUP BY o.ProductGuidId, o.AddressId;

ALTER TABLE tmpOrderWithoutProducer
ADD INDEX IDX_tmpOrderWithoutProducer (ProductGuidId, AddressId);

-- Вычисляем отказы, берем если было указано количество отказанного, иначе берем кол-во заказа - кол-во заказанного
CREATE TABLE tmpReject AS
SELECT p.GuidId ProductGuidId, rl.ProducerId, r.AddressId, SUM(IFNULL(NULLIF(rl.Count, 0), s.Count - IFNULL(rl.Ordered, 0))) Count
FROM orderrejects r
  JOIN orderrejectlines rl ON rl.OrderRejectId = r.Id
    JOIN products p ON p.Id = rl.ProductId
  JOIN sentorderlines s ON s.Id = rl.OrderLineId
WHERE r.AddressId in @addressIds
  AND r.WriteTime >=  ADDDATE(CURDATE(), INTERVAL -@delta DAY)
GROUP BY p.GuidId, rl.ProducerId, r.AddressId;

ALTER TABLE tmpReject
ADD INDEX IDX_tmpReject (addressId, ProductGuidId, ProducerId);

-- Отказы без учета производителя
CREATE TABLE tmpRejectWithoutProducer AS
SELECT sum(r.Count) Count, r.ProductGuidId, r.AddressId
  FROM  tmpReject r
GROUP BY r.ProductGuidId, r.AddressId;

ALTER TABLE tmpRejectWithoutProducer
ADD INDEX IDX_tmpRejectWithoutProducer (ProductGuidId, AddressId);


-- выбираем заказы с максимальным кол-вом заказываемых позиций (может быть несколько строк с одинаковыми addressId, mr.ProductGuidId, mr.ProducerId
-- но по разным категориям - например:
-- обязательный ассортимент 1 шт
-- бедефицитное наличие - 2 шт
-- по продажам - 5 шт.
-- мы выбираем 5 шт., т.к. это перекрывает все другие условия заказа
CREATE TABLE tmpMaxMinimumRedues
SELECT mr.addressId,
  mr.Barcode,
  mr.ProductGuidId,
  mr.ProducerId,
  MAX(mr.Count) count,
  group_concat(DISTINCT mr.Comment SEPARATOR ', ')  AS Comment
FROM tmpMinimumRedues mr
GROUP BY mr.addressId, mr.Barcode, mr.ProductGuidId, mr.ProducerId;

-- Создаем дефектуру - добавляем позиции с производителем
CREATE TABLE tmpBatchLines AS
SELECT mr.addressId,
  mr.Barcode,
  mr.ProductGuidId,
  mr.ProducerId,
  SUM(mr.Count) count,
  SUM(IFNULL(o.Count, 0)) ordercount,
  SUM(IFNULL(r.Count, 0)) rejectcount,
  SUM(IFNULL(s.quantity, 0)) stockQuantity,
  group_concat(DISTINCT mr.Comment SEPARATOR ', ')  AS Comment,
  ts.SupplierNames
FROM tmpMaxMinimumRedues mr
  LEFT JOIN tmpOrder o ON o.AddressId = mr.addressId AND o.ProductGuidId = mr.ProductGuidId AND o.ProducerId = mr.ProducerId
  LEFT JOIN tmpReject r ON r.AddressId = mr.addressId AND r.ProductGuidId = mr.ProductGuidId AND r.ProducerId = mr.ProducerId
  LEFT JOIN tmpSuppliers ts ON ts.ProductGuidId = mr.ProductGuidId AND ts.ProducerId = mr.ProducerId
  LEFT JOIN tmpStocks s ON s.AddressId = mr.addressId AND s.ProductGuidId = mr.ProductGuidId AND s.ProducerId = mr.ProducerId
WHERE mr.ProducerId IS NOT NULL
GROUP BY mr.addressId, mr.Barcode, mr.ProductGuidId, mr.ProducerId, ts.SupplierNames;

-- В дефектуру добавляем позиции  без производителя. но за вычитом позиций с производителем и вычитом позиций добавленных
INSERT INTO tmpBatchLines(addressId, Barcode, ProductGuidId, count, ordercount, rejectcount, stockQuantity, Comment, SupplierNames)
SELECT mr.addressId,
  mr.Barcode,
  mr.ProductGuidId,
  SUM(mr.Count) count,
  SUM(IFNULL(o.Count, 0)) ordercount,
  SUM(IFNULL(r.Count, 0)) rejectcount,
  SUM(IFNULL(s.quantity, 0)) stockQuantity,
  group_concat(DISTINCT mr.Comment SEPARATOR ', ')  AS Comment,
  ts.SupplierNames
FROM tmpMaxMinimumRedues mr
  LEFT JOIN tmpOrderWithoutProducer o ON o.AddressId = mr.addressId AND o.ProductGuidId = mr.ProductGuidId
  LEFT JOIN tmpRejectWithoutProducer r ON r.AddressId = mr.addressId AND r.ProductGuidId = mr.ProductGuidId
  LEFT JOIN tmpSuppliersWithoutProducer ts ON ts.ProductGuidId = mr.ProductGuidId
  LEFT JOIN tmpStocksWithoutProducer s ON s.AddressId = mr.addressId AND s.ProductGuidId = mr.ProductGuidId
WHERE mr.ProducerId IS NULL
GROUP BY mr.addressId, mr.Barcode, mr.ProductGuidId, ts.SupplierNames;

-- получаем созданную дефектуру
SELECT bl.addressId,
  bl.Barcode,
  bl.ProductGuidId as ProductId,
  p.Name ProductSynonym,
  bl.ProducerId,
  pr.Name ProducerSynonym,
  bl.count Quantity,
  bl.ordercount OrderQuantity,
  bl.rejectcount RejectQuantity,
  bl.stockQuantity,
  bl.Comment,
  bl.SupplierNames
FROM tmpBatchLines bl
  LEFT JOIN products p ON p.GuidId = bl.ProductGuidId
  LEFT JOIN producers pr ON pr.Id = bl.ProducerId
ORDER BY p.Name, pr.Name, bl.Barcode;";

			// Only the final SELECT returns rows, so its result set is what gets mapped.
			var rows = db.Connection.Query<BatchLineSource>(mainQuery, sqlParams).ToList();
			// Distinct product and producer ids let the entities load in three batched queries
			// instead of one query per row.
			var productIds = rows.Where(x => x.ProductId != null).Select(x => x.ProductId.Value).Distinct().ToArray();
			var producerIds = rows.Where(x => x.ProducerId != null).Select(x => x.ProducerId.Value).Distinct().ToArray();
			var addresses = db.Query<Address>().Where(x => addressIds.Contains(x.Id)).ToDictionary(x => x.Id);
			var producer = db.Query<Producer>().Where(x => producerIds.Contains(x.Id)).ToDictionary(x => x.Id);
			// Catalog is fetched eagerly because the Drugs filter reads product.Catalog.Category
			// for every row.
			var products = db.Query<Product>().Fetch(x => x.Catalog).Where(x => productIds.Contains(x.GuidId)).ToDictionary(x => x.GuidId);
			foreach (var row in rows) {
				var comment = row.Comment;
				BatchLine item;
				if (row.ProductId != null) {
					// The dictionary indexer throws if a returned product id was not loaded, which
					// stops the whole reload.
					var product = products[row.ProductId.Value];
					// The Drugs filter runs here in memory, not in SQL. Rows whose catalog
					// category is null or has an Id other than 11 are dropped.
					if (filter == ProductFilter.Drugs && product.Catalog.Category?.Id != 11)
						continue;

					Producer currentProducer = null;
					if (row.ProducerId != null)
						currentProducer = producer[row.ProducerId.Value];
					item = new BatchLine(addresses[row.AddressId], product, currentProducer);
				}
				else {
					// A row with no product can only be identified by barcode; rows with neither
					// are skipped.
					if (string.IsNullOrEmpty(row.Barcode))
						continue;
					item = new BatchLine(addresses[row.AddressId], row.Barcode);
				}

				// Casting to long keeps the subtraction from wrapping around as uint. For example,
				// 6 + 2 - 5 = 3, while 2 + 0 - 5 = -3 is clamped to 0.
				var actualOrder = (long)row.Quantity + row.RejectQuantity - row.OrderQuantity;
				if (actualOrder < 0)
					actualOrder = 0;

				// "Order up to" is the target level after ordering; with stock 4 and actualOrder 3
				// it shows 7.
				comment += $". Тек. остаток: {row.StockQuantity}, заказ до: {(actualOrder + row.StockQuantity)}";

				// Order history and suppliers are appended only when something was already ordered
				// or rejected within delta days.
				if (row.OrderQuantity > 0 || row.RejectQuantity > 0) {
					comment += $". Товар уже заказан за последние {delta} дн. в кол-ве {row.OrderQuantity} у поставщиков: {row.SupplierNames}, отказано в кол-ве {row.RejectQuantity}";
				}

				// The item is added before its fields are set; it is the same object, so the list
				// sees the final values.
				result.Add(item);
				item.Quantity = (uint)actualOrder;
				item.Comment = comment;
				item.SupplierNames = row.SupplierNames;
			}

			return result;
		}

		/// <summary>
		/// The confirmations run in order: active search filter, freezing of current orders, then
		/// drugs-only. Declining any of them returns with WasCancelled still true and the dialog
		/// left open.
		/// </summary>
		public void OK()
		{
			if (!String.IsNullOrEmpty(SearchText.Value)
				&& !Confirm("ВНИМАНИЕ! К дефектуре применен фильтр! БУДУТ заказаны только отфильтрованные позиции (остальные товары автоматически заказаны не будут), продолжить?"))
				return;
			if (_countOrdered > 0
				&& !Confirm($"ВНИМАНИЕ! Все ТЕКУЩИЕ заказы (в количестве {_countOrdered} шт.) будут ЗАМОРОЖЕНЫ. Вы уверены, что хотите продолжить?"))
				return;
			if (Filter.Value == ProductFilter.Drugs
				&& !Confirm("В рамках сформированной дефектуры Вы решили заказать у поставщиков только ЛЕКАРСТВЕННЫЕ СРЕДСТВА (остальные товары автоматически заказаны не будут)?"))
				return;


			WasCancelled = false;
			TryClose();
		}

		/// <summary>
		/// Without a selection the current row is used, and it is added to SelectedItems itself.
		/// The removal loop works on an array copy, so it does not depend on SelectedItems staying
		/// unchanged. Only Items is changed, not _items.
		/// </summary>
		public void Delete()
		{
			if (!CurrentItem.HasValue)
				return;
			if (!SelectedItems.Any()) {
				SelectedItems.Add(CurrentItem.Value);
			}

			var isMany = SelectedItems.Count > 1;
			if (!Confirm(isMany ? "Удалить выбранные строки?" : "Удалить выбранную строку?"))
				return;

			var toRemove = SelectedItems.ToArray();
			toRemove.Each(x => Items.Remove(x));
		}

		/// <summary>
		/// Applies the edited value from the grid to the line's Quantity; Committed needs no extra
		/// step.
		/// </summary>
		public void Updated() => CurrentItem.Value.Quantity = CurrentItem.Value.EditableValue;
		public void Committed() {}

		/// <summary>
		/// Flipping the flag triggers the throttled reload set up in the constructor.
		/// </summary>
		public void ChangeProducer()
		{
			WithProducer.Value = !WithProducer.Value;
		}

		/// <summary>
		/// Description gives the display text; Drugs limits LoadItems to rows in the checked
		/// category and adds a confirmation in OK.
		/// </summary>
		public enum ProductFilter
		{
			[Description("Все")]
			All,
			[Description("Лек.средства")]
			Drugs
		}

		/// <summary>
		/// Filled by Dapper from the final SELECT, matching its column aliases by name; null SQL
		/// values stay null in the nullable ids.
		/// </summary>
		public class BatchLineSource
		{
			public bool Mandatory { get; set; }
			public Guid? ProductId { get; set; }
			public string ProductSynonym { get; set; }
			public string Barcode { get; set; }
			public uint? ProducerId { get; set; }
			public string ProducerSynonym { get; set; }
			public uint AddressId { get; set; }
			public uint Quantity { get; set; }
			public uint StockQuantity { get; set; }
			public uint RejectQuantity { get; set; }
			public uint OrderQuantity { get; set; }
			public string SupplierNames { get; set; }
			public string Comment { get; set; }
		}

		public class SentOrderLineProjecion
		{
			public uint AddressId { get; set; }
			public uint? ProducerId { get; set; }
			public Guid GuidId { get; set; }
			public uint Count { get; set; }
		}
	}
}
