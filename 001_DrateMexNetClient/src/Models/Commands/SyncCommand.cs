/*
 * Collects locally changed stock, document, catalog and settings rows into a zip, posts it to the
 * server's Stocks endpoint, and then imports the zip the server returns. Execute drives the run:
 * under the sync lock it calls Upload, then Import. Upload fills the instance fields with what was
 * sent. Import first calls Commit, which uses those fields to delete sent logs and clear the dirty
 * flags of the exported rows. The static Start loop runs Execute in the background, either on a
 * signal or every 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DrateMex.Contract;
using DrateMex.Net.Client.Config;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.HonestSign;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using Common.NHibernate;
using Common.Tools;
using Dapper;
using Ionic.Zip;
using log4net;
using NHibernate;
using NHibernate.Cache;
using NHibernate.Criterion;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Linq;
using NHibernate.Mapping;
using NHibernate.SqlCommand;
using NHibernate.SqlTypes;
using NHibernate.Transform;
using NHibernate.Type;
using NHibernate.UserTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ReactiveUI;
using Column = NHibernate.Mapping.Column;
using QueryOver = NHibernate.Criterion.QueryOver;
using Recipe = DrateMex.Net.Client.Models.Inventory.Recipe;

namespace DrateMex.Net.Client.Models.Commands
{
	/// <summary>
	/// A single instance holds the state of one sync run, so Import and Commit only work after
	/// Upload has set the fields on the same object.
	/// </summary>
	public class SyncCommand : RemoteCommand
	{
		public static ILog GlobalLog = LogManager.GetLogger(typeof(SyncCommand));

		/// <summary>
		/// Maps each exported entity type to the ids, or DocId pairs, of the rows sent. Upload and
		/// WriteModel fill it, and Commit reads it to reset flags. Dictionary.Add throws if the
		/// same type is recorded twice in one run.
		/// </summary>
		private Dictionary<Type, object[]> exported = new Dictionary<Type, object[]>();

		/// <summary>
		/// Columns left out of the export, keyed by table name. Both the table lookup and the
		/// column match ignore case.
		/// </summary>
		private static Dictionary<string, string[]> ignoredColumns = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase) {
			{"Waybills", new [] {"DocType", "IsDirty", "IsNew", "IsMigrated", "IsRejectChanged", "Error"}},
			{"WaybillLines", new [] {"Print", "RejectId", "IsRejectCanceled", "IsRejectNew", "was_match_product", "was_match_producer"}},
			{"DisplacementDocs", new [] {"is_read_only"}},
			{"LocalSettings", new [] {"update_mnn"}},
			{"check_line_sgtins", new []{ "raw_sgtin" }},
			{"checklines", new []{ "no_sgtin_kat_mark2" }}
		};

		/// <summary>
		/// Rows read during Upload. Commit uses them after the server accepts the upload to delete
		/// or mark exactly what was sent.
		/// </summary>
		private Stock[] stocks;
		private StockAction[] actions;
		private StockLog[] logs;
		private DocumentLog[] operationLogs;
		private Guid[] hiddenWaybillLineIds;
		/// <summary>
		/// The server response from Upload. Import reads its status and body, so Import must follow
		/// a successful Upload.
		/// </summary>
		private HttpResponseMessage result;
		private SyncOperation[] operations;
		/// <summary>
		/// When true, the caller already holds Config.SyncLock, and Execute neither waits on it nor
		/// releases it.
		/// </summary>
		private bool externalLocking;

		private TimeSpan currentTimezone;
		private TimeSpan serverTimezone;

		/// <summary>
		/// The server offset is fixed at +3 hours, and the local offset comes from the base UTC
		/// offset of the machine's time zone. WriteSql compares the two when it shifts date values.
		/// </summary>
		private SyncCommand()
		{
			currentTimezone = TimeZoneInfo.Local.BaseUtcOffset;
			serverTimezone = new TimeSpan(3, 0, 0);
		}

		public SyncCommand(bool externalLocking = false) : this()
		{
			this.externalLocking = externalLocking;
		}

		public SyncCommand(params SyncOperation[] operations) : this()
		{
			this.operations = operations;
		}

		public Guid? SyncToken { get; private set; }
		public ImportCommand.ImportItem[] ImportedTables { get; private set; }

		/// <summary>
		/// Returns NotReload without syncing when there is no App row or stock is disabled.
		/// Otherwise it uploads, then imports, and releases the lock in finally even on failure.
		/// </summary>
		public override UpdateResult Execute()
		{
			if (!externalLocking)
				Config.SyncLock.Wait(Token);
			try {
				var app = Session.Query<App>().FirstOrDefault();
				if (app == null) {
					return UpdateResult.NotReload;
				}

				if (!app.IsStockEnabled) {
					return UpdateResult.NotReload;
				}
				Settings = Session.Query<Settings>().First();
				LocalSettings = Session.Query<LocalSettings>().First();

				// If the server rejects an upload that carried explicit operations, the upload is
				// retried once without them and with the export record cleared. Without operations
				// the ServerException propagates.
				while (true) {
					try {
						// Disabled stock has already returned above, so onlySettings is false on
						// this call.
						Upload(!app.IsStockEnabled);
						break;
					}
					catch (ServerException) {
						if (operations == null)
							throw;
						operations = null;
						exported.Clear();
					}
				}
				return Import();
			}
			finally {
				if (!externalLocking)
					Config.SyncLock.Release();
			}
		}

		/// <summary>
		/// Builds the request from the last server sync time, the ids of available addresses and
		/// the previous token. The whole zip is written inside one transaction, which is committed
		/// before the POST.
		/// </summary>
		public void Upload(bool onlySettings = false)
		{
			Settings = Settings ?? Session.Query<Settings>().First();
			LocalSettings = LocalSettings ?? Session.Query<LocalSettings>().First();

			var request = new StockSyncRequest(LocalSettings.ServerLastSync,
					Session.Query<Address>().Where(x => x.Available).Select(x => x.Id).ToArray()) {
				PrevToken = LocalSettings.ServerLastSyncToken
			};
			request.SyncOperations = operations;

			var inventoryDocs = Session.Query<DisplacementDoc>()
				.Where(i => i.IsReadOnly)
				.Select(i => i.Id).ToList();

			// Read-only displacement docs that no supplied operation targets get an EdiReject
			// operation. When operations is null, every read-only doc is rejected.
			var rejectedInventoryDocIds = inventoryDocs.Where(i => operations == null ||
				!operations.Select(o => o.TargetId).Contains(i))
				.ToArray();

			var rejectOp = (rejectedInventoryDocIds
				.Select(i => new SyncOperation(InventoryDocType.DisplacementDoc, i, SyncOperationCommand.EdiReject)))
				.ToArray();
			if (request.SyncOperations != null) {
				// Reject operations are appended to a copy of the caller's operation array.
				request.SyncOperations = request.SyncOperations.Concat(rejectOp).ToArray();
			}
			else {
				// Leaves SyncOperations null instead of sending an empty array when there is
				// nothing to reject.
				request.SyncOperations = rejectOp.Length > 0 ? rejectOp : null;
			}

			// Keeps the request token so Import can store it as ServerLastSyncToken, and the next
			// request then sends it as PrevToken.
			SyncToken = request.Token;

			Log.Debug($"Последняя синхронизация {LocalSettings.LastSync}, {request}");

			var transaction = IsolationLevel.RepeatableRead;
			// SQLite runs the read at ReadCommitted; other databases use RepeatableRead.
			if (AppBootstrapper.NHibernate.IsSqlite)
				transaction = IsolationLevel.ReadCommitted;

			using (var disposable = new CompositeDisposable())
			using (var file = File.Open(Cleaner.TmpFile(), FileMode.Open))
			using (var tran = Session.BeginTransaction(transaction))
			using (var zip = new ZipFile()) {
				// With onlySettings, only the block after this one is written: markups, price
				// tags, settings, fix costs, sgtins and marking documents.
				if (!onlySettings) {
					WriteModel(zip, disposable, typeof(CatalogName));
					WriteSql(zip,
						disposable,
						"CatalogForms",
						@"
	select c.Form, c.Custom, c.GuidId
	from Catalogs c
	where c.IsNew = 1",
						null);
					// Catalog and product rows are keyed by GuidId, not Id. That is why Commit
					// matches them on GuidId.
					var catalogsTable = WriteSql(zip,
						disposable,
						"Catalogs",
						@"
	select cn.Name, c.VitallyImportant, c.MandatoryList,
		c.Narcotic, c.Toxic, c.Combined, c.Other, c.CategoryId, c.Custom,
		c.GuidId, c.NameId
	from Catalogs c
		left join CatalogNames cn on cn.id = c.NameId
	where c.IsNew = 1",
						null);
					if (catalogsTable != null) {
						exported.Add(typeof(Catalog),
							catalogsTable.AsEnumerable().Select(x => x["GuidId"]).ToArray());
					}

					var productsTable = WriteSql(zip,
						disposable,
						"Products",
						@"
	select GuidId, CatalogGuidId, Custom
	from Products
	where IsNew = 1",
						null);
					if (productsTable != null) {
						exported.Add(typeof(Product),
							productsTable.AsEnumerable().Select(x => x["GuidId"]).ToArray());
					}

					// Only new stocks that are not InTransit are exported. Their address and
					// unpacking source, with that source's address, are fetched eagerly.
					stocks = Session.Query<Stock>()
						.Fetch(x => x.Address)
						.Fetch(x => x.UnpackingSource)
						.ThenFetch(x => x.Address)
						.Where(x => x.IsNew && x.Status != StockStatus.InTransit)
						.ToArray();

					//Если мы проставляем источник распаковки товар в пути, то нужно сохранить этот товар в replicate_stocks
					var unpackingSourceStocks = stocks.Where(x => x.UnpackingSource != null).ToList();

					// If an unpacking source was not loaded, it is replaced by a new InTransit
					// Stock built from the row itself that keeps only the source's Id. This way
					// the serialized graph holds no uninitialized proxy.
					Enumerable.Where(unpackingSourceStocks, x => !NHibernateUtil.IsInitialized(x.UnpackingSource))
						.Each(x => {
							x.UnpackingSource = new Stock(x, StockStatus.InTransit, 1, x.RetailCost, x.RetailMarkup) {Id = x.UnpackingSource.Id};
						});

					// In the same way, an unloaded source address is dropped before serialization.
					Enumerable.Where(unpackingSourceStocks, x => !NHibernateUtil.IsInitialized(x.UnpackingSource.Address))
						.Each(x => x.UnpackingSource.Address = null);

					WriteJson(zip, "stocks", stocks);

					// Only new actions are read, in RowId order. Commit later clears IsNew on
					// exactly these ids.
					actions = Session.Connection.Query<StockAction>("select * from StockActions where IsNew = 1 order by RowId")
						.ToArray();
					WriteJson(zip, "stock-actions", actions);

					// All stock logs and document logs are exported, not only new ones. Commit
					// deletes them by id once the upload has gone through.
					logs = Session.Connection.Query<StockLog>("select * from StockLogs order by RowId").ToArray();
					WriteJson(zip, "stock-logs", logs);
					operationLogs = Session.Connection.Query<DocumentLog>("select * from document_logs").ToArray();
					WriteJson(zip, "operation-logs", operationLogs);

					WriteModel(zip, disposable, typeof(StockReserve));

					WriteModel(zip, disposable, typeof(Doctor));

					WriteModel(zip, disposable, typeof(Check));
					WriteLineModel(zip, disposable, typeof(Check), typeof(CheckLine));
					WriteCheckLineSgtin(zip, disposable);
					WriteModel(zip, disposable, typeof(CheckRecipe));

					WriteModel(zip, disposable, typeof(DisplacementDoc));
					WriteLineModel(zip, disposable, typeof(DisplacementDoc), typeof(DisplacementLine));

					WriteModel(zip, disposable, typeof(InventoryDoc));
					WriteLineModel(zip, disposable, typeof(InventoryDoc), typeof(InventoryLine));

					WriteModel(zip, disposable, typeof(Inventory2Doc));
					// Line models with an explicit filter replace the default flag filter of the
					// document table with this condition.
					WriteLineModel(zip, disposable, typeof(Inventory2Doc), typeof(Inventory2Line),
						"IsNew = 1 and status = 1");

					WriteModel(zip, disposable, typeof(ReassessmentDoc));
					WriteLineModel(zip, disposable, typeof(ReassessmentDoc), typeof(ReassessmentLine),
						"IsNew = 1 and status = 1");

					WriteModel(zip, disposable, typeof(ReturnDoc));
					WriteLineModel(zip, disposable, typeof(ReturnDoc), typeof(ReturnLine), "IsNew = 1 and status = 1");


					//Подарочные карты
					WriteModel(zip, disposable, typeof(GiftCardsGroup));
					WriteModel(zip, disposable, typeof(GiftCard));
					WriteGiftCardCardAddresses(zip, disposable);

					WriteModel(zip, disposable, typeof(MinimumResidue));

					WriteModel(zip, disposable, typeof(Writeoff2Reason));
					WriteModel(zip, disposable, typeof(WriteoffDoc));
					WriteLineModel(zip, disposable, typeof(WriteoffDoc), typeof(WriteoffLine), "IsNew = 1 and status = 1");

					WriteModel(zip, disposable, typeof(UnpackingDoc));
					WriteLineModel(zip, disposable, typeof(UnpackingDoc), typeof(UnpackingLine),
						"IsNew = 1 and status = 1");

					WriteModel(zip, disposable, typeof(StorageShelf));
					WriteModel(zip, disposable, typeof(DiscountType));
					WriteLineModel(zip, disposable, typeof(DiscountType), typeof(ProductWithoutDiscount));
					WriteLineModel(zip, disposable, typeof(DiscountType), typeof(DiscountRange));
					WriteLineModel(zip, disposable, typeof(DiscountType), typeof(DiscountSchedule));
					WriteLineModel(zip, disposable, typeof(DiscountType), typeof(DiscountBonus));

					WriteModel(zip, disposable, typeof(DiscountCard));

					WriteModel(zip, disposable, typeof(BonusCard));
					WriteLineModel(zip, disposable, typeof(BonusCard), typeof(BonusCardDetail));
					WriteModel(zip, disposable, typeof(CustomBarcode));

					WriteModel(zip, disposable, typeof(ProductInquiry));

					WriteModel(zip, disposable, typeof(Package));
					WriteModel(zip, disposable, typeof(CustomSynonym));

					WriteModel(zip, disposable, typeof(Waybill));
					WriteWaybillLines(zip, disposable, typeof(Waybill), typeof(WaybillLine));

					WriteModel(zip, disposable, typeof(SgtinAction));

					WriteModel(zip, disposable, typeof(ShippingDoc));
					WriteLineModel(zip, disposable, typeof(ShippingDoc), typeof(ShippingLine),
						"IsNew = 1 and status = 1");

					WriteModel(zip, disposable, typeof(Company));
					WriteModel(zip, disposable, typeof(InsuranceCompany));
					WriteModel(zip, disposable, typeof(Recipe));

					WriteModel(zip, disposable, typeof(QuarantineDoc));
					WriteLineModel(zip, disposable, typeof(QuarantineDoc), typeof(QuarantineLine),
						"IsNew = 1 and status = 1");

					WriteModel(zip, disposable, typeof(CashOperation));

					WriteModel(zip, disposable, typeof(CatalogList));
					WriteLineModel(zip, disposable, typeof(CatalogList), typeof(CatalogListItem));

					WriteModel(zip, disposable, typeof(Priority));
					// Ids of hidden waybill lines are sent as a plain list, and Commit deletes
					// those rows afterwards.
					hiddenWaybillLineIds = Session.Connection.Query<Guid>(@"select id from `WaybillLines` where hidden = 1").ToArray();
					WriteJson(zip, "hidden-waybilllines", hiddenWaybillLineIds);
					WriteModel(zip, disposable, typeof(CashReceiptOrder));
				}

				WriteModel(zip, disposable, typeof(MarkupGroup));
				WriteModel(zip, disposable, typeof(MarkupAssortment));

				WriteModel(zip, disposable, typeof(PriceTag));
				WriteModel(zip, disposable, typeof(PriceTagItem));


				WriteModel(zip, disposable, typeof(Settings));
				WriteLineModel(zip, disposable, typeof(Settings), typeof(WaybillSettings));
				WriteLineModel(zip, disposable, typeof(Settings), typeof(PriceTagSettings));
				WriteLineModel(zip, disposable, typeof(Settings), typeof(MarkupConfig));

				WriteModel(zip, disposable, typeof(FixCost));

				WriteModel(zip, disposable, typeof(Sgtin));
				WriteModel(zip, disposable, typeof(MarkingDocument));
				WriteLineModel(zip, disposable, typeof(MarkingDocument), typeof(MarkingDocumentSgtin));

				// The request itself goes in the "meta" entry, next to the data entries.
				zip.AddEntry("meta", JsonConvert.SerializeObject(request));

				// Saving reads the temp-file streams that WriteSql added. The CompositeDisposable
				// closes them only when this using block ends.
				zip.Save(file);

				tran.Commit();
				// Rewinds the saved zip so the StreamContent posts it from the start.
				file.Position = 0;
				Log.Info($"Подготовлен запрос синхронизации, размер {file.Length}");
				ConfigureHttp(UrlType.LongRequest);
				// Removes the header first so that a command reused for a second upload does not
				// send two Request-Token values.
				Client.DefaultRequestHeaders.Remove("Request-Token");
				Client.DefaultRequestHeaders.Add("Request-Token", request.Token.ToString());
				(result, _) = Wait("Stocks", Client.PostAsync("Stocks", new StreamContent(file), Token)).GetAwaiter().GetResult();
				// A 204 skips CheckResult. Import then returns NotReload after Commit.
				if (result.StatusCode == HttpStatusCode.NoContent) {
					//если пришел 204 значит так на сервере настроено, документы будут отправлены клиенту по другому каналу
					return;
				}
				CheckResult(result).GetAwaiter().GetResult();
			}
		}

		/// <summary>
		/// Commit runs before the status check, so local flags are cleared and sent logs deleted
		/// even when the server answers 204.
		/// </summary>
		public UpdateResult Import()
		{
			Commit();
			if (result.StatusCode == HttpStatusCode.NoContent) {
				//если пришел 204 значит так на сервере настроено, документы будут отправлены клиенту по другому каналу
				return UpdateResult.NotReload;
			}

			var dir = Cleaner.RandomDir();
			using (var file = File.Open(Cleaner.TmpFile(), FileMode.Open)) {
				// The response body is copied to a temp file, and the zip is then extracted into a
				// fresh random directory.
				result.Content.CopyToAsync(file).Wait();
				file.Position = 0;
				using (var zip = ZipFile.Read(file)) {
					zip.ExtractAll(dir, ExtractExistingFileAction.OverwriteSilently);
				}
			}

			using (var tran = Session.BeginTransaction()) {
				var items = ImportCommand.ImportItem.GetDbData(dir);
				// The extracted tables are imported with Strict set to false. The import's own
				// count decides the return value below.
				var cmd = Configure(new ImportCommand(items, Login){Strict = false});
				var result = cmd.Import();

				LocalSettings.LastSync = SystemTime2.Now();
				//имя файла зависит от часового пояса сервера, поэтому нам его тоже нужно сохранить
				LocalSettings.ServerLastSync = DateTime.Parse(File.ReadAllText(Path.Combine(dir, "server-timestamp")));
				LocalSettings.ServerLastSyncToken = SyncToken;


				tran.Commit();
				ImportedTables = items.ToArray();
				// Sends a change message for the exported waybill ids only when some waybills were
				// sent in this run.
				if (exported.ContainsKey(typeof(Waybill))
					&& exported[typeof(Waybill)].Length > 0) {
					Env.Current?.Bus?
						.SendMessage(new DbChangedMessage(typeof(Waybill),
							null, exported[typeof(Waybill)]));
				}

				if (result > 0)
					return UpdateResult.OK;
				else
					return UpdateResult.NotReload;
			}
		}

		/// <summary>
		/// Runs in its own transaction, so all deletes and flag resets commit together or not at
		/// all.
		/// </summary>
		private void Commit()
		{
			using (var tran = Session.BeginTransaction()) {
				if (logs != null && logs.Length > 0) {
					var query = @"delete from StockLogs where Id in @ids";
					Session.Connection.Query(query, new {
						ids = logs.Select(x => x.Id).ToArray()
					});

				}

				if (operationLogs != null && operationLogs.Length > 0) {
					var query = @"delete from document_logs where Id in @ids";
					Session.Connection.Query(query, new {
						ids = operationLogs.Select(x => x.Id).ToArray()
					});
				}

				if (actions != null && actions.Length > 0) {
					//экшены, которые не были отправлены будут отправлены снова
					//но документы уже будут новые
					//потом мы пробрасываем StockId из -1
					//поскольку этот -1 и старый документ уже подменен, то они не совпадут
					//в итоге экшен будет ссылаться в никуда и вызывать eсxeptions
					var query = @"update StockActions set IsNew = 0 where Id in @ids";
					// Marks the sent actions as not new instead of deleting them.
					Session.Connection.Execute(query, new {
						ids = actions.Select(x => x.Id).ToArray()
					});
				}

				if (hiddenWaybillLineIds != null && hiddenWaybillLineIds.Length > 0) {
					var query = @"delete from `WaybillLines` where Hidden = 1 and Id in @ids";
					Session.Connection.Execute(query, new {
						ids = hiddenWaybillLineIds
					});
				}

				// For each exported type, sets the dirty column chosen by GetDirtyKey back to 0.
				// For versioned types, the first stored value is a DocId.
				foreach (var pair in exported) {
					var tableName = Configuration.GetClassMapping(pair.Key).Table.Name;
					var key = GetDirtyKey(pair.Key);
					//документы с версией
					var reset = pair.Value[0] is DocId;
					// A versioned row is reset only if its Version still equals the one exported.
					// Example: Id 7 sent at Version 4 but now at Version 5 keeps its flag and is
					// sent again next run.
					if (reset) {
						foreach (var docId in pair.Value) {
							Session.Connection.Execute("update " + tableName + " set " + key + " = 0"
								+ " where Id = @id and Version = @version", new {
								id = ((DocId) docId).Id,
								version = ((DocId) docId).Version,
							});
						}
					}
					else {
						// Unversioned rows are reset in one statement by id list. Catalog and
						// Product match on GuidId.
						Session.Connection.Execute("update " + tableName + " set " + key + " = 0"
							+ (pair.Key == typeof(Catalog) || pair.Key == typeof(Product) ? " where GuidId in @ids" : " where Id in @ids"), new {
							ids = pair.Value,
						});
					}
				}

				tran.Commit();
			}
		}

		/// <summary>
		/// Names the column that Commit resets: is_new for modern mapped classes, IsDirty for
		/// Waybill, and IsNew for all others.
		/// </summary>
		private string GetDirtyKey(Type docType)
		{
			var mapping = Configuration.GetClassMapping(docType);
			if (DrateMex.Net.Client.Config.NHibernate.NHibernate.IsModernType(mapping.MappedClass))
				return "is_new";
			else if (docType == typeof(Waybill))
				return "IsDirty";
			else
				return "IsNew";
		}

		/// <summary>
		/// An empty array adds no entry, so the zip only holds names that have rows.
		/// </summary>
		private void WriteJson<T>(ZipFile zip, string name, T[] rows)
		{
			if (rows.Length == 0)
				return;
			var format = Formatting.None;
			var json = JsonConvert.SerializeObject(rows, format);
			zip.AddEntry(name, json, Encoding.UTF8);
			Log.Debug($"Выгружена {name}, строк {rows.Length}");
		}

		/// <summary>
		/// Pairs an exported row id with the Version it had when read. Commit only clears the flag
		/// where both still match.
		/// </summary>
		public class DocId
		{
			public object Id;
			public int Version;

			public DocId(object id, int version)
			{
				Id = id;
				Version = version;
			}
		}

		/// <summary>
		/// Like WriteLineModel, but joins waybill lines on the fixed WaybillId column instead of on
		/// a foreign key found in the mapping.
		/// </summary>
		private void WriteWaybillLines(ZipFile zip, CompositeDisposable disposable, Type docType, Type lineType)
		{
			var mapping = Configuration.GetClassMapping(lineType);
			var docMapping = Configuration.GetClassMapping(docType);
			var docTable = docMapping.Table.Name;
			var columns = GetExportColumns(mapping)
				.Implode(x => "l." + x.Name, ", ");

			var sql = @"select " + columns + @"
from " + mapping.Table.Name + @" l
	join " + docTable + @" d on d.Id = l.WaybillId
where d." + GetFilter(docMapping);

			WriteSql(zip, disposable, mapping.Table.Name, sql, docMapping);
		}

		/// <summary>
		/// Exports the group-address link rows for gift card groups that pass the group's flag
		/// filter, including the group's IsNew value.
		/// </summary>
		private void WriteGiftCardCardAddresses(ZipFile zip, CompositeDisposable disposable)
		{
			var mapping = Configuration.GetClassMapping(typeof(GiftCardsGroup));
			var filter = GetFilter(mapping);
			var sql = @$"select ga.GiftCardsGroupId, ga.AddressId, g.IsNew
 from giftcardsgroupaddresses ga
 join GiftCardsGroups g where g.Id = ga.GiftCardsGroupId and {filter}";
			WriteSql(zip, disposable, "GiftCardsGroupAddresses", sql, mapping);
		}

		/// <summary>
		/// Check line sgtins are exported through a UNION of two queries. For Status 0 checks
		/// raw_sgtin is sent as null, and for Status 1 checks it is sent as stored.
		/// GetExportColumns is not used here, so the ignoredColumns entry for this table does not
		/// apply. The trailing underscore name is used.
		/// </summary>
		private void WriteCheckLineSgtin(ZipFile zip, CompositeDisposable disposable)
		{
			var mapping = Configuration.GetClassMapping(typeof(CheckLineSgtin));
			var sql = @"select s.id, s.sgtin, s.check_line_id, s.check_id, null as raw_sgtin
 from check_line_sgtins s
 join checklines l on s.check_line_id = l.Id
 join checks c on l.docid = c.Id
 where c.isNew = 1 AND c.Status = 0
UNION
  select s.id, s.sgtin, s.check_line_id, s.check_id, raw_sgtin
 from check_line_sgtins s
 join checklines l on s.check_line_id = l.Id
 join checks c on l.docid = c.Id
 where c.isNew = 1 AND c.Status = 1";
			WriteSql(zip, disposable, "check_line_sgtins", sql, mapping, true);
		}

		/// <summary>
		/// Exports line rows whose parent document passes the filter. The join column is the first
		/// column of each foreign key in the line table that points at the document table, and the
		/// filter is prefixed with the document alias d.
		/// </summary>
		private void WriteLineModel(ZipFile zip, CompositeDisposable disposable, Type docType, Type lineType, string filter = null)
		{
			var mapping = Configuration.GetClassMapping(lineType);
			var docMapping = Configuration.GetClassMapping(docType);
			var docTable = docMapping.Table.Name;
			var columns = GetExportColumns(mapping)
				.Implode(x => "l." + x.Name, ", ");

			if (String.IsNullOrEmpty(filter))
				filter = GetFilter(docMapping);

			var sql = @"select " + columns + @"
from " + mapping.Table.Name + @" l
	join " + docTable + @" d on d.Id = " + mapping.Table.ForeignKeyIterator
				.Where(x => x.ReferencedTable.Name == docTable)
				.Implode(x => "l." + x.Columns[0].Text, ", ") + @"
where d." + filter;

			// Modern mapped classes are written under the underscore-suffixed entry name.
			var mr = DrateMex.Net.Client.Config.NHibernate.NHibernate.IsModernType(mapping.MappedClass);
			WriteSql(zip, disposable, mapping.Table.Name, sql, docMapping, mr);
		}

		/// <summary>
		/// Returns every mapped column of the table except the ones listed for it in
		/// ignoredColumns. Tables with no entry keep all their columns.
		/// </summary>
		private static IEnumerable<Column> GetExportColumns(PersistentClass mapping)
		{
			var ignored = ignoredColumns.GetValueOrDefault(mapping.Table.Name) ?? new string[0];
			return mapping.Table.ColumnIterator
				.Where(x => !ignored.Contains(x.Name, StringComparer.InvariantCultureIgnoreCase));
		}

		/// <summary>
		/// Exports the rows of one mapped table, by default the ones whose sync flag is 1. Only
		/// flag-filtered exports are recorded in exported, so Commit never clears flags on rows it
		/// did not select that way.
		/// </summary>
		private void WriteModel(ZipFile zip, CompositeDisposable disposable, Type type, string filter = null)
		{
			var mapping = Configuration.GetClassMapping(type);
			if (string.IsNullOrEmpty(filter))
				filter = GetFilter(mapping);
			var columns = GetExportColumns(mapping).Implode(x => x.Name, ", ");
			var sql = "select " + columns + " from " + mapping.Table.Name + " where " + filter;

			var mr = DrateMex.Net.Client.Config.NHibernate.NHibernate.IsModernType(mapping.MappedClass);
			var table = WriteSql(zip, disposable, mapping.Table.Name, sql, mapping, mr);
			if (filter.Contains("IsNew") || filter.Contains("is_new") || filter.Contains("IsDirty")) {
				//может быть NULL если заказов нет
				if (table?.Rows.Count > 0) {
					object[] val = null;
					// Versioned types store Id with Version, so Commit can skip rows that changed
					// after export.
					if (typeof(IHasVersion).IsAssignableFrom(type)) {
						val = table.AsEnumerable()
							.Select(x => new DocId(x["Id"], (int)x["Version"])).ToArray();
					}
					else {
						val = table.AsEnumerable().Select(x => x["Id"]).ToArray();
					}

					exported.Add(type, val);
				}
			}
		}

		/// <summary>
		/// Looks up the property matching IsNew and returns its first column compared to 1, for
		/// example "IsNew = 1". Throws if the mapping has no such property.
		/// </summary>
		private static string GetFilter(PersistentClass mapping)
		{
			var dirty = mapping.PropertyIterator
				.FirstOrDefault(x => x.Name.Match("IsNew"));
			if (dirty == null)
				throw new Exception($"Не удалось найти флаг синхронизации IsNew у типа {mapping.MappedClass}");
			return dirty.ColumnIterator.First().Text + " = 1";
		}

		/// <summary>
		/// Runs the query and writes the resulting DataTable as XML with its schema into a temp
		/// file, which becomes the entry name + ".txt", or name + "_.txt" with snakeCase. Returns
		/// null and adds nothing when the query yields no rows.
		/// </summary>
		private DataTable WriteSql(ZipFile zip,
			CompositeDisposable disposable,
			string name,
			string sql,
			PersistentClass tableClass,
			bool snakeCase = false)
		{
			var file = File.Open(Cleaner.TmpFile(), FileMode.Open);
			//mono кидает exception в Fill если файл был удален до вызова
			//поэтому откладываем закрытие до конца
			disposable.Add(file);

			var table = Session.Connection.Fill(sql);
			if (table.Rows.Count == 0)
				return null;
			// Constraints are dropped before the cells are rewritten and serialized.
			table.Constraints.Clear();
			for (var i = 0; i < table.Rows.Count; i++) {
				for (var j = 0; j < table.Columns.Count; j++) {
					var value = table.Rows[i][j];
					// Every DateTime cell is converted with ToLocalTime. Only properties marked
					// ToCurrentTimezone are also shifted, by local minus server offset.
					if (value is DateTime time) {
						time = time.ToLocalTime();
						//хотим преобразовать в локальный, если это нужно
						//01-01-2019 0:00 UTC+03:00
						//21.12.2018 21:00:00
						if (serverTimezone != currentTimezone && tableClass != null) {
							var property = tableClass.PropertyIterator
								.FirstOrDefault(x => x.ColumnIterator.Any(column => column.Text.Match(table.Columns[j].ColumnName)));
							if (property != null) {
								var propertyInfo = tableClass?.MappedClass.GetProperty(property.Name);
								if (propertyInfo?.GetCustomAttributes(typeof(ToCurrentTimezone), true).Length > 0) {
									// Example: with a local offset of +05:00 and the server at
									// +03:00, 14:00 becomes 14:00 - 3h + 5h = 16:00. When the
									// offsets are equal, no shift is made.
									time = time
										.Add(-serverTimezone)
										.Add(currentTimezone);
								}
							}
						}
						table.Rows[i][j] = time;
					}
				}
			}

			table.WriteXml(file, XmlWriteMode.WriteSchema);
			file.Position = 0;
			// The underscore suffix marks tables exported with snake-case columns.
			var fileName = snakeCase ? $"{name}_.txt" : $"{name}.txt";
			zip.AddEntry(fileName, file);

			Log.Debug($"Выгружена {name}, строк {table.Rows.Count}");

			return table;
		}

		/// <summary>
		/// Background loop that runs until the token is cancelled. Each pass waits up to 30 seconds
		/// for a manual signal, then tries to take the sync lock and runs a SyncCommand that does
		/// not lock again.
		/// </summary>
		public static async Task Start(Config.Config config,
			NotifyValue<Login> login,
			NotifyValue<App> app,
			NotifyValue<LocalSettings> localSettings,
			ViewModels.GQLClient gqlClient,
			CancellationToken token,
			ManualResetEventAsync signalNeedBackgroundSync)
		{
			var syncLock = config.SyncLock;
			while (!token.IsCancellationRequested) {
				GlobalLog.Info("Ожидание фоновой синхронизации");
				// True means the signal fired, meaning a manual run. False means the 30-second
				// timeout ran out.
				var manualSync = await signalNeedBackgroundSync.WaitAsync(TimeSpan.FromSeconds(30), token);
				if (token.IsCancellationRequested)
					break;
				// Reset before syncing, so a request that arrives during this run triggers another
				// pass, and before a skip, so a request that may not run is not taken again at once.
				signalNeedBackgroundSync.Reset();
				// Runs are skipped with no login or with stock explicitly disabled. A null App
				// does not skip, because null == false is false.
				if (login.Value == null)
					continue;
				if (app.Value?.IsStockEnabled == false)
					continue;
				if (manualSync)
					GlobalLog.Info("Фоновая синхронизация - принудительный запуск");
				else
					GlobalLog.Info("Фоновая синхронизация - запуск по таймауту");
				var locked = false;
				try {
					GlobalLog.Info("Проверка выполнения конкурентной синхронизации");
					// A manual run waits up to 30 seconds for a running sync to finish. A timed
					// run only tries the lock and gives up at once if it is taken.
					locked = await syncLock.WaitAsync(manualSync ? (int)TimeSpan.FromSeconds(30).TotalMilliseconds : 0, token);
					if (!locked) {
						GlobalLog.Info("Выполняется конкурентная синхронизация");
						continue;
					}
					if (token.IsCancellationRequested)
						break;
					// These skips happen inside try, so the lock is still released and a manual
					// run still signals completion.
					if (localSettings.Value.DebugStopSync)
						continue;
					// A minimum LastSync means no sync has completed here yet, and background runs
					// wait until one has.
					if (localSettings.Value.LastSync == DateTime.MinValue)
						continue;
					GlobalLog.Info("Запуск фоновой синхронизации!");
					UpdateResult result;
					ImportCommand.ImportItem[] importedTables;
					// Passing true stops Execute from taking the lock again, since this loop
					// already holds it.
					using (var cmd = new SyncCommand(true)) {
						cmd.InitSession();
						cmd.Configure(config, login, gqlClient, token);
						result = cmd.Execute();
						importedTables = cmd.ImportedTables;
					}
					Notify(result, importedTables);
				}
				catch (Exception e) {
					// Errors are only logged, and the loop goes on to the next wait.
					GlobalLog.Error("Синхронизация завершилась ошибкой", e);
				}
				finally {
					if (locked)
						syncLock.Release();
					if (manualSync) {
						GlobalLog.Info("Устанавливаем признак завершения синхронизации");
						//сообщаем синхронизации из бекграунда о том что синхронизация завершилась
						//даже если она завершилась не успешно
						//этот сигнал нужен только для этого случая
						config.BackgroundSyncComplete.Set();
					}
				}
			}
		}

		/// <summary>
		/// Does nothing unless the result is OK. For each imported item that has mapping tables, it
		/// sends one change message per mapped class, carrying that item's NotifyIds.
		/// </summary>
		public static void Notify(UpdateResult updateResult, ImportCommand.ImportItem[] importedTables)
		{
			if (updateResult != UpdateResult.OK) {
				return;
			}
			foreach (var item in importedTables.Where(x => x.MappingTables.Any())) {
				foreach (var table in item.MappingTables) {
					var newValues = item.NotifyIds;
					Env.Current.Bus
						.SendMessage(new DbChangedMessage(table.MappedClass,
							null, newValues));
				}
			}
		}
	}
}
