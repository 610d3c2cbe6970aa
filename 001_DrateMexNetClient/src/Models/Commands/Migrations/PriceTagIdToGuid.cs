/*
 * Converts the integer primary key of PriceTags to a GUID and carries each new key into every
 * table that refers to a tag. It builds guid-keyed copies of PriceTags, PriceTagSettings,
 * PriceTagItems and Settings, fills them from the originals, and then swaps them in under the
 * original names. Up first reads the live schema through NHibernate metadata and returns at once
 * if PriceTags.Id already has a guid type; if Settings still has integer ids, it runs
 * SettingIdToGuid itself. The copy tables use either SQLite types or char(36)/tinyint(1)-style
 * types, depending on the connection. Each old tag id gets one new Guid, written as the tag's Id
 * and substituted for the old id in PriceTagSettings.TemplateId, Settings.RackingMapTemplateId and
 * PriceTagItems.PriceTagId, while rows with no tag keep NULL. The originals are dropped only after
 * every copy is filled, because each INSERT...SELECT reads from them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Results;
using Dapper;
using Dapper.Contrib.Extensions;
using NHibernate.Dialect;
using NHibernate.Dialect.Schema;
using NHibernate.Tool.hbm2ddl;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	/// <summary>
	/// Holds only the NHibernate configuration as state. Up uses it to resolve the dialect for
	/// schema metadata and passes it on unchanged to SettingIdToGuid when the Settings table also
	/// has to be converted.
	/// </summary>
	public class PriceTagIdToGuid : ISchemaMigration
	{
		/// <summary>
		/// Set once by a constructor and only read afterwards. Up dereferences
		/// Configuration.Properties before anything else, so it has to hold a configuration by the
		/// time Up is called.
		/// </summary>
		private global::NHibernate.Cfg.Configuration Configuration;

		/// <summary>
		/// The fixed position this migration reports through ISchemaMigration. Up does not depend
		/// on SettingIdToGuid having run before it, because it inspects the Settings.Id column type
		/// and runs that conversion inline when needed.
		/// </summary>
		public uint ExecuteOrder {
			get { return 12; }
		}

		/// <summary>
		/// Used when no configuration is supplied, taking the application-wide NHibernate
		/// configuration from AppBootstrapper. A call written as new PriceTagIdToGuid() binds to
		/// this constructor rather than to the optional-parameter overload, because C# overload
		/// resolution prefers the candidate that needs no default arguments filled in.
		/// </summary>
		public PriceTagIdToGuid() 
		{
			Configuration = AppBootstrapper.NHibernate.Configuration;
		}

		/// <summary>
		/// Takes the configuration explicitly, the form Up itself uses when it builds
		/// SettingIdToGuid. Passing null, or omitting the argument through this overload, leaves
		/// Configuration null, which Up then reads on its first line.
		/// </summary>
		public PriceTagIdToGuid(global::NHibernate.Cfg.Configuration configuration = null)
		{
			this.Configuration = configuration;
		}

		/// <summary>
		/// Runs the whole conversion on the given connection in a fixed order: type check, optional
		/// Settings conversion, creation of empty copy tables, per-tag copy, copy of rows that
		/// reference no tag, table swap, and finally the index. Each batch goes through its own
		/// Execute call, and no transaction is begun in this method.
		/// </summary>
		public void Up(DbConnection connection)
		{
			// DatabaseMetadata reads table and column definitions from the live database rather
			// than from mappings. The dialect it needs comes from the configuration's properties,
			// which is why the Configuration field must be set.
			var meta = new DatabaseMetadata(connection, Dialect.GetDialect(Configuration.Properties));
			// Reused for both the PriceTags and the Settings lookups below.
			ITableMetadata table;
			string colType;
			// Looks up PriceTags by bare name, with schema and catalog passed as null and the name
			// unquoted.
			table = meta.GetTableMetadata("PriceTags", null, null, false);
			// TypeName is the database's own name for the column type, compared as plain text
			// below.
			colType = table.GetColumnMetadata("Id").TypeName;
			// The two accepted names correspond to the Id types declared for the copy tables
			// below: UNIQUEIDENTIFIER in the SQLite branch and char(36) in the other. A database
			// that has already been through this migration therefore returns here without any data
			// being touched. The comparison is an exact, case-sensitive string match.
			if (colType == "uniqueidentifier" || colType == "char") {
				// Уже сконвертирована
				return;
			}
			// Settings has to be keyed by guids before any copying. The copy of Settings moves its
			// Id straight into a guid-typed column, and tmpPriceTagSettings.SettingsId, which
			// refers to Settings, is also guid-typed.
			table = meta.GetTableMetadata("Settings", null, null, false);
			colType = table.GetColumnMetadata("Id").TypeName;
			// Runs the Settings conversion only when its Id type is neither of the two guid names,
			// using the same test as for PriceTags above.
			if (colType != "uniqueidentifier" && colType != "char") {
				// Reuses this migration's configuration and the same connection. It completes
				// before any copy table here is created, so the Settings rows read later already
				// carry guid ids.
				var migration = new SettingIdToGuid(this.Configuration);
				migration.Up(connection);

				// Writes a SchemaMigration row carrying SettingIdToGuid's full type name through
				// Dapper.Contrib's Insert. The database thereby records that conversion as
				// applied, even though it ran from inside this migration.
				connection.Insert(new SchemaMigration(typeof(SettingIdToGuid).FullName));
			}
			// Chooses the DDL dialect for the four copy tables. Both branches declare the same
			// columns, in places in a different order, which does not matter because every INSERT
			// below names its columns. Version has a default of 0 only in the SQLite tables; the
			// other branch declares it NOT NULL with no default, which works because every INSERT
			// supplies Version.
			if (connection.IsSqlite()) {
				// Each copy table is dropped first if present, so leftovers from an interrupted
				// earlier run cannot make CREATE TABLE fail. Ids and all tag references
				// (TemplateId, SettingsId, RackingMapTemplateId, PriceTagId) are UNIQUEIDENTIFIER,
				// while AddressId stays INTEGER.
				connection.Execute(
					@"DROP TABLE IF EXISTS tmpPriceTags;
					CREATE TABLE tmpPriceTags(
						Id               UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
						Name             TEXT,
						Height           DOUBLE DEFAULT 0 NOT NULL,
						Width            DOUBLE DEFAULT 0 NOT NULL,
						TagType          INT DEFAULT 0 NOT NULL,
						BorderThickness  DOUBLE DEFAULT 0 NOT NULL,
						Error            TEXT,
						Hidden            BOOL DEFAULT 0 NOT NULL,
						IsNew             BOOL DEFAULT 0 NOT NULL,
						Version           INT  DEFAULT 0 NOT NULL
					);

					DROP TABLE IF EXISTS tmpPriceTagSettings;
					CREATE TABLE tmpPriceTagSettings (
						Id                      UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
						Version                 INT  DEFAULT 0 NOT NULL,
						SettingsId              UNIQUEIDENTIFIER,
						AddressId               INTEGER,
						TemplateId              UNIQUEIDENTIFIER,
						Type                    INT  DEFAULT 0 NOT NULL,
						PrintEmpty              BOOL DEFAULT 0 NOT NULL,
						HideNotPrinted          BOOL DEFAULT 0 NOT NULL,
						PrintFullName           BOOL DEFAULT 1 NOT NULL,
						PrintProduct            BOOL DEFAULT 1 NOT NULL,
						PrintCountry            BOOL DEFAULT 1 NOT NULL,
						PrintProducer           BOOL DEFAULT 1 NOT NULL,
						PrintPeriod             BOOL DEFAULT 1 NOT NULL,
						PrintProviderDocumentId BOOL DEFAULT 1 NOT NULL,
						PrintSupplier           BOOL DEFAULT 1 NOT NULL,
						PrintSerialNumber       BOOL DEFAULT 1 NOT NULL,
						PrintDocumentDate       BOOL DEFAULT 1 NOT NULL
					);

					DROP TABLE IF EXISTS tmpPriceTagItems;
					CREATE TABLE tmpPriceTagItems(
						Id                UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
						Position          INT DEFAULT 0 NOT NULL,
						Name              TEXT,
						Text              TEXT,
						IsNewLine         BOOL DEFAULT 0 NOT NULL,
						TextAlignment     INT DEFAULT 0 NOT NULL,
						FontSize          DOUBLE DEFAULT 0 NOT NULL,
						Wrap              BOOL DEFAULT 0 NOT NULL,
						Bold              BOOL DEFAULT 0 NOT NULL,
						Italic            BOOL DEFAULT 0 NOT NULL,
						Underline         BOOL DEFAULT 0 NOT NULL,
						LeftMargin        DOUBLE DEFAULT 0 NOT NULL,
						TopMargin         DOUBLE DEFAULT 0 NOT NULL,
						BottomMargin      DOUBLE DEFAULT 0 NOT NULL,
						RightMargin       DOUBLE DEFAULT 0 NOT NULL,
						BorderThickness   DOUBLE DEFAULT 0 NOT NULL,
						LeftBorder        BOOL DEFAULT 0 NOT NULL,
						TopBorder         BOOL DEFAULT 0 NOT NULL,
						RightBorder       BOOL DEFAULT 0 NOT NULL,
						BottomBorder      BOOL DEFAULT 0 NOT NULL,
						PriceTagId        UNIQUEIDENTIFIER,
						IsAutoWidth       BOOL DEFAULT 0 NOT NULL,
						Width             DOUBLE,
						IsAutoHeight      BOOL DEFAULT 0 NOT NULL,
						Height            DOUBLE,
						Hidden            BOOL DEFAULT 0 NOT NULL,
						IsNew             BOOL DEFAULT 0 NOT NULL,
						Version           INT  DEFAULT 0 NOT NULL
					);

					DROP TABLE IF EXISTS tmpSettings;
					CREATE TABLE tmpSettings (
						Id                               UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
						TabbedUI                         BOOL DEFAULT 0 NOT NULL,
						WarnIfOrderedYesterday           BOOL DEFAULT 1 NOT NULL,
						UseSupplierPriceWithNdsForMarkup BOOL DEFAULT 0 NOT NULL,
						CanViewOffersByCatalogName       BOOL DEFAULT 0 NOT NULL,
						EditAddresses                    BOOL DEFAULT 0 NOT NULL,
						GroupByProduct                   BOOL DEFAULT 0 NOT NULL,
						ShowPriceName                    BOOL DEFAULT 0 NOT NULL,
						TrackRejectChangedDays           INTEGER DEFAULT 90 NOT NULL,
						BaseFromCategory                 INT DEFAULT 0 NOT NULL,
						CountDayForWarnOrdered           INT DEFAULT 1 NOT NULL,
						OverCountWarningFactor           NUMERIC DEFAULT 5 NOT NULL,
						OverCostWarningPercent           NUMERIC DEFAULT 5 NOT NULL,
						MaxOverCostOnRestoreOrder        NUMERIC DEFAULT 0 NOT NULL,
						DiffCalcMode                     INT DEFAULT 1 NOT NULL,
						ModePKU                          INT DEFAULT 1 NOT NULL,
						LookupMarkByProducerCost         BOOL DEFAULT 0 NOT NULL,
						RackingMapTemplateId             UNIQUEIDENTIFIER,
						RackingMapSize                   INT DEFAULT 0 NOT NULL,
						RackingMapHideNotPrinted         BOOL DEFAULT 0 NOT NULL,
						RackingMapPrintProduct           BOOL DEFAULT 1 NOT NULL,
						RackingMapPrintProducer          BOOL DEFAULT 1 NOT NULL,
						RackingMapPrintSerialNumber      BOOL DEFAULT 1 NOT NULL,
						RackingMapPrintPeriod            BOOL DEFAULT 1 NOT NULL,
						RackingMapPrintQuantity          BOOL DEFAULT 1 NOT NULL,
						RackingMapPrintSupplier          BOOL DEFAULT 1 NOT NULL,
						RackingMapPrintCertificates      BOOL DEFAULT 1 NOT NULL,
						RackingMapPrintDocumentDate      BOOL DEFAULT 1 NOT NULL,
						RackingMapPrintRetailCost        BOOL DEFAULT 1 NOT NULL,
						ConfirmDeleteOldOrders           BOOL DEFAULT 1 NOT NULL,
						DeleteOrdersOlderThan            INT DEFAULT 35 NOT NULL,
						ConfirmDeleteOldWaybills         BOOL DEFAULT 1 NOT NULL,
						FreeSale                         BOOL DEFAULT 0 NOT NULL,
						CheckMandatoryListAfterUpdate    BOOL DEFAULT 0 NOT NULL,
						DeleteWaybillsOlderThan          INT DEFAULT 150 NOT NULL,
						OpenRejects                      BOOL DEFAULT 1 NOT NULL,
						OpenWaybills                     BOOL DEFAULT 0 NOT NULL,
						MappingToken                     INT DEFAULT 0 NOT NULL,
						ConfirmSendOrders                BOOL DEFAULT 0 NOT NULL,
						HighlightUnmatchedOrderLines     BOOL DEFAULT 1 NOT NULL,
						DisplayHello                     TEXT,
						DisplayThankYou                  TEXT,
						DisplayType                      INT DEFAULT 0 NOT NULL,
						DisplayMarqueeUnitWait           INT DEFAULT 500 NOT NULL,
						DisplayMarqueeRepeatWait         INT DEFAULT 500 NOT NULL,
						ZReportPeriod                    INTEGER DEFAULT 12 NOT NULL,
						GroupWaybillsBySupplier          BOOL DEFAULT 0 NOT NULL,
						HasMarkupGlobalConfig            BOOL DEFAULT 0 NOT NULL,
						UseProxy                         BOOL DEFAULT 0 NOT NULL,
						ProxyHost                        TEXT,
						ProxyPort                        INT,
						ProxyUserName                    TEXT,
						MinimalRetailPriceForUnpacking   NUMERIC,
						ProxyPassword                    TEXT,
						WaybillDocOperatedBy             TEXT,
						WaybillDocReqestedBy             TEXT,
						WaybillDocSentBy                 TEXT,
						WaybillDocGotBy                  TEXT,
						WaybillActDocPerson1Position     TEXT,
						WaybillActDocPerson1Name         TEXT,
						WaybillActDocPerson2Position     TEXT,
						WaybillActDocPerson2Name         TEXT,
						WaybillActDocPerson3Position     TEXT,
						WaybillActDocPerson3Name         TEXT,
						WaybillProtocolDocPerson1Name    TEXT,
						RegistryDocCommitteeMember1      TEXT,
						RegistryDocCommitteeMember2      TEXT,
						RegistryDocCommitteeMember3      TEXT,
						RegistryDocAcceptor              TEXT,
						RegistryDocType                  INT DEFAULT 0 NOT NULL,
						ClientTokenV2                    TEXT,
						DocDir                           TEXT,
						WaybillDir                       TEXT,
						RejectDir                        TEXT,
						ReportDir                        TEXT,
						UseRas                           BOOL DEFAULT 0 NOT NULL,
						RasConnection                    TEXT,
						SbisUsername                     TEXT,
						SbisPassword                     TEXT,
						SbisCert                         TEXT,
						DiadokUsername                   TEXT,
						DiadokPassword                   TEXT,
						DiadokCert                       TEXT,
						DiadokSignerJobTitle             TEXT,
						JunkPeriod                       INT  DEFAULT 6 NOT NULL,
						Rounding                         INT  DEFAULT 1 NOT NULL,
						BarcodeTimeout                   INT  DEFAULT 200 NOT NULL,
						BarcodeDev                       TEXT,
						CheckRounding                    INT  DEFAULT 0 NOT NULL,
						KKMTaxation                      INT  DEFAULT 0 NOT NULL,
						CheckPrintingType                INT  DEFAULT 0 NOT NULL,
						CheckPrinter                     TEXT,
						TerminalType                     INT  DEFAULT 0 NOT NULL,
						Hidden                           BOOL DEFAULT 0 NOT NULL,
						IsNew                            BOOL DEFAULT 0 NOT NULL,
						Version                          INT  DEFAULT 0 NOT NULL
					);
				");
			}
			else {
				// Same four tables for the other dialect. Guids are held as char(36), flags as
				// tinyint(1), money-like settings as decimal(19, 5), AddressId as unsigned int,
				// and each table declares PRIMARY KEY (Id) on its own. No secondary index is
				// created here; the SettingsId index is added after the swap at the end of Up.
				connection.Execute(
					@"DROP TABLE IF EXISTS tmpPriceTags;
					CREATE TABLE tmpPriceTags(
						Id char(36) NOT NULL,
						Name varchar(255) DEFAULT NULL,
						Height double DEFAULT 0 NOT NULL,
						Width double DEFAULT 0 NOT NULL,
						TagType int(11) DEFAULT 0 NOT NULL,
						BorderThickness  DOUBLE DEFAULT 0 NOT NULL,
						Error varchar(255) DEFAULT NULL,
						Version int(11) NOT NULL,
						Hidden tinyint(1) NOT NULL DEFAULT 0,
						IsNew tinyint(1) NOT NULL DEFAULT 0,
						PRIMARY KEY (Id)
					);

					DROP TABLE IF EXISTS tmpPriceTagSettings;
					CREATE TABLE tmpPriceTagSettings (
						Id char(36) NOT NULL,
						Version int(11) NOT NULL,
						SettingsId char(36) DEFAULT NULL,
						AddressId int(10) UNSIGNED DEFAULT NULL,
						TemplateId char(36) DEFAULT NULL,
						Type int(11) NOT NULL DEFAULT 0,
						PrintEmpty tinyint(1) NOT NULL DEFAULT 0,
						HideNotPrinted tinyint(1) NOT NULL DEFAULT 0,
						PrintFullName tinyint(1) NOT NULL DEFAULT 1,
						PrintProduct tinyint(1) NOT NULL DEFAULT 1,
						PrintCountry tinyint(1) NOT NULL DEFAULT 1,
						PrintProducer tinyint(1) NOT NULL DEFAULT 1,
						PrintPeriod tinyint(1) NOT NULL DEFAULT 1,
						PrintProviderDocumentId tinyint(1) NOT NULL DEFAULT 1,
						PrintSupplier tinyint(1) NOT NULL DEFAULT 1,
						PrintSerialNumber tinyint(1) NOT NULL DEFAULT 1,
						PrintDocumentDate tinyint(1) NOT NULL DEFAULT 1,
						PRIMARY KEY (Id)
					);

					DROP TABLE IF EXISTS tmpPriceTagItems;
					CREATE TABLE tmpPriceTagItems(
						Id char(36) NOT NULL,
						Position int(10) NOT NULL DEFAULT 0,
						Name varchar(255) DEFAULT NULL,
						Text varchar(255) DEFAULT NULL,
						IsNewLine tinyint(1) NOT NULL DEFAULT 0,
						TextAlignment int(10) NOT NULL DEFAULT 0,
						FontSize double NOT NULL DEFAULT 0,
						Wrap tinyint(1) NOT NULL DEFAULT 0,
						Bold tinyint(1) NOT NULL DEFAULT 0,
						Italic tinyint(1) NOT NULL DEFAULT 0,
						Underline tinyint(1) NOT NULL DEFAULT 0,
						LeftMargin double NOT NULL DEFAULT 0,
						TopMargin double NOT NULL DEFAULT 0,
						BottomMargin double NOT NULL DEFAULT 0,
						RightMargin double NOT NULL DEFAULT 0,
						BorderThickness double NOT NULL DEFAULT 0,
						LeftBorder tinyint(1) NOT NULL DEFAULT 0,
						TopBorder tinyint(1) NOT NULL DEFAULT 0,
						RightBorder tinyint(1) NOT NULL DEFAULT 0,
						BottomBorder tinyint(1) NOT NULL DEFAULT 0,
						PriceTagId char(36) DEFAULT NULL,
						IsAutoWidth tinyint(1) NOT NULL DEFAULT 0,
						Width double NULL,
						IsAutoHeight tinyint(1) NOT NULL DEFAULT 0,
						Height double NULL,
						Version int(11) NOT NULL,
						Hidden tinyint(1) NOT NULL DEFAULT 0,
						IsNew tinyint(1) NOT NULL DEFAULT 0,
						PRIMARY KEY (Id)
					);

					DROP TABLE IF EXISTS tmpSettings;
					CREATE TABLE tmpSettings(
						Id char(36) NOT NULL,
						Version int(11) NOT NULL,
						TabbedUI tinyint(1) NOT NULL DEFAULT 0,
						WarnIfOrderedYesterday tinyint(1) NOT NULL DEFAULT 1,
						UseSupplierPriceWithNdsForMarkup tinyint(1) NOT NULL DEFAULT 0,
						CanViewOffersByCatalogName tinyint(1) NOT NULL DEFAULT 0,
						EditAddresses tinyint(1) NOT NULL DEFAULT 0,
						GroupByProduct tinyint(1) NOT NULL DEFAULT 0,
						ShowPriceName tinyint(1) NOT NULL DEFAULT 0,
						TrackRejectChangedDays int(10) UNSIGNED NOT NULL DEFAULT 90,
						BaseFromCategory int(11) NOT NULL DEFAULT 0,
						CountDayForWarnOrdered int(11) NOT NULL DEFAULT 1,
						OverCountWarningFactor decimal(19, 5) NOT NULL DEFAULT 5.00000,
						OverCostWarningPercent decimal(19, 5) NOT NULL DEFAULT 5.00000,
						MaxOverCostOnRestoreOrder decimal(19, 5) NOT NULL DEFAULT 0.00000,
						DiffCalcMode int(11) NOT NULL DEFAULT 1,
						ModePKU int(11) NOT NULL DEFAULT 1,
						LookupMarkByProducerCost tinyint(1) NOT NULL DEFAULT 0,
						RackingMapTemplateId char(36) DEFAULT NULL,
						RackingMapSize int(11) NOT NULL DEFAULT 0,
						RackingMapHideNotPrinted tinyint(1) NOT NULL DEFAULT 0,
						RackingMapPrintProduct tinyint(1) NOT NULL DEFAULT 1,
						RackingMapPrintProducer tinyint(1) NOT NULL DEFAULT 1,
						RackingMapPrintSerialNumber tinyint(1) NOT NULL DEFAULT 1,
						RackingMapPrintPeriod tinyint(1) NOT NULL DEFAULT 1,
						RackingMapPrintQuantity tinyint(1) NOT NULL DEFAULT 1,
						RackingMapPrintSupplier tinyint(1) NOT NULL DEFAULT 1,
						RackingMapPrintCertificates tinyint(1) NOT NULL DEFAULT 1,
						RackingMapPrintDocumentDate tinyint(1) NOT NULL DEFAULT 1,
						RackingMapPrintRetailCost tinyint(1) NOT NULL DEFAULT 1,
						ConfirmDeleteOldOrders tinyint(1) NOT NULL DEFAULT 1,
						DeleteOrdersOlderThan int(11) NOT NULL DEFAULT 35,
						ConfirmDeleteOldWaybills tinyint(1) NOT NULL DEFAULT 1,
						FreeSale tinyint(1) NOT NULL DEFAULT 0,
						CheckMandatoryListAfterUpdate tinyint(1) NOT NULL DEFAULT 0,
						DeleteWaybillsOlderThan int(11) NOT NULL DEFAULT 150,
						OpenRejects tinyint(1) NOT NULL DEFAULT 1,
						OpenWaybills tinyint(1) NOT NULL DEFAULT 0,
						MappingToken int(11) NOT NULL DEFAULT 0,
						ConfirmSendOrders tinyint(1) NOT NULL DEFAULT 0,
						HighlightUnmatchedOrderLines tinyint(1) NOT NULL DEFAULT 1,
						DisplayHello varchar(255) DEFAULT NULL,
						DisplayThankYou varchar(255) DEFAULT NULL,
						DisplayType int(11) NOT NULL DEFAULT 0,
						DisplayMarqueeUnitWait int(11) NOT NULL DEFAULT 500,
						DisplayMarqueeRepeatWait int(11) NOT NULL DEFAULT 500,
						ZReportPeriod int(10) UNSIGNED NOT NULL DEFAULT 12,
						GroupWaybillsBySupplier tinyint(1) NOT NULL DEFAULT 0,
						HasMarkupGlobalConfig tinyint(1) NOT NULL DEFAULT 0,
						UseProxy tinyint(1) NOT NULL DEFAULT 0,
						ProxyHost varchar(255) DEFAULT NULL,
						ProxyPort int(11) DEFAULT NULL,
						ProxyUserName varchar(255) DEFAULT NULL,
						MinimalRetailPriceForUnpacking decimal(19, 5) DEFAULT NULL,
						ProxyPassword varchar(255) DEFAULT NULL,
						WaybillDocOperatedBy varchar(255) DEFAULT NULL,
						WaybillDocReqestedBy varchar(255) DEFAULT NULL,
						WaybillDocSentBy varchar(255) DEFAULT NULL,
						WaybillDocGotBy varchar(255) DEFAULT NULL,
						WaybillActDocPerson1Position varchar(255) DEFAULT NULL,
						WaybillActDocPerson1Name varchar(255) DEFAULT NULL,
						WaybillActDocPerson2Position varchar(255) DEFAULT NULL,
						WaybillActDocPerson2Name varchar(255) DEFAULT NULL,
						WaybillActDocPerson3Position varchar(255) DEFAULT NULL,
						WaybillActDocPerson3Name varchar(255) DEFAULT NULL,
						WaybillProtocolDocPerson1Name varchar(255) DEFAULT NULL,
						RegistryDocCommitteeMember1 varchar(255) DEFAULT NULL,
						RegistryDocCommitteeMember2 varchar(255) DEFAULT NULL,
						RegistryDocCommitteeMember3 varchar(255) DEFAULT NULL,
						RegistryDocAcceptor varchar(255) DEFAULT NULL,
						RegistryDocType int(11) NOT NULL DEFAULT 0,
						ClientTokenV2 text DEFAULT NULL,
						DocDir varchar(255) DEFAULT NULL,
						WaybillDir varchar(255) DEFAULT NULL,
						RejectDir varchar(255) DEFAULT NULL,
						ReportDir varchar(255) DEFAULT NULL,
						UseRas tinyint(1) NOT NULL DEFAULT 0,
						RasConnection varchar(255) DEFAULT NULL,
						SbisUsername varchar(255) DEFAULT NULL,
						SbisPassword varchar(255) DEFAULT NULL,
						SbisCert varchar(255) DEFAULT NULL,
						DiadokUsername varchar(255) DEFAULT NULL,
						DiadokPassword varchar(255) DEFAULT NULL,
						DiadokCert varchar(255) DEFAULT NULL,
						DiadokSignerJobTitle varchar(255) DEFAULT NULL,
						JunkPeriod int(11) NOT NULL DEFAULT 6,
						Rounding int(11) NOT NULL DEFAULT 1,
						BarcodeTimeout int(11) NOT NULL DEFAULT 200,
						BarcodeDev varchar(255) DEFAULT NULL,
						CheckRounding int(11) NOT NULL DEFAULT 0,
						KKMTaxation int(11) NOT NULL DEFAULT 0,
						CheckPrintingType int(11) NOT NULL DEFAULT 0,
						CheckPrinter varchar(255) DEFAULT NULL,
						TerminalType int(11) NOT NULL DEFAULT 0,
						Hidden tinyint(1) NOT NULL DEFAULT 0,
						IsNew tinyint(1) NOT NULL DEFAULT 0,
						PRIMARY KEY(Id)
					);
				");
			}

			var priceTagsIds = new Dictionary<int, Guid>();
			// Reads every old integer tag id into a list before the loop begins, so this read is
			// complete before the per-tag commands run on the same connection. When PriceTags is
			// empty the loop does nothing, and only the NULL pass below fills the copies.
			var allPriceTags = connection.Query<int>(@"select Id from PriceTags").ToList();
			// One pass per old tag id. Example: with PriceTags ids 1 and 2, tag 1 gets a Guid G1,
			// and its PriceTags row is copied with Id G1. PriceTagSettings rows with TemplateId 1
			// and Settings rows with RackingMapTemplateId 1 are copied with G1 in that column, and
			// each PriceTagItems row with PriceTagId 1 gets its own new Id plus PriceTagId G1. Tag
			// 2 then does the same with a separate G2.
			allPriceTags.ForEach(x => {
				// Exactly one Guid is made per tag and reused by every statement in this pass.
				// That shared value is what keeps the new tag row and all rows referring to it
				// pointing at each other after the swap.
				var priceTagId = Guid.NewGuid();
				priceTagsIds.Add(x, priceTagId);
				// Three INSERT...SELECT statements sent as one batch, bound to the old id and the
				// new guid. The tag copy resets Version to 0, IsNew to 1 and Hidden to 0. The
				// PriceTagSettings and Settings copies keep their own Id and Version (Settings
				// also keeps Hidden and IsNew) and change only the column that held the old tag
				// id. A row whose old tag id matches no PriceTags id is selected neither here nor
				// by the NULL pass below.
				connection.Execute(@"INSERT INTO tmpPriceTags (Id, Name, Height, Width, TagType, BorderThickness, Error, Version, IsNew, Hidden)
					SELECT @priceTagId,
						Name,
						Height,
						Width,
						TagType,
						BorderThickness,
						Error,
						0 Version,
						1 isNew,
						0 Hidden
					FROM PriceTags
					WHERE Id = @id;

					INSERT INTO tmpPriceTagSettings (
						Id,
						SettingsId,
						AddressId,
						TemplateId,
						Type,
						PrintEmpty,
						HideNotPrinted,
						PrintFullName,
						PrintProduct,
						PrintCountry,
						PrintProducer,
						PrintPeriod,
						PrintProviderDocumentId,
						PrintSupplier,
						PrintSerialNumber,
						PrintDocumentDate,
						Version)
					SELECT Id,
						SettingsId,
						AddressId,
						@priceTagId,
						Type,
						PrintEmpty,
						HideNotPrinted,
						PrintFullName,
						PrintProduct,
						PrintCountry,
						PrintProducer,
						PrintPeriod,
						PrintProviderDocumentId,
						PrintSupplier,
						PrintSerialNumber,
						PrintDocumentDate,
						Version
					FROM PriceTagSettings
					WHERE TemplateId = @id;

					INSERT INTO tmpSettings (
						Id,
						TabbedUI,
						WarnIfOrderedYesterday,
						UseSupplierPriceWithNdsForMarkup,
						CanViewOffersByCatalogName,
						EditAddresses,
						GroupByProduct,
						ShowPriceName,
						TrackRejectChangedDays,
						BaseFromCategory,
						CountDayForWarnOrdered,
						OverCountWarningFactor,
						OverCostWarningPercent,
						MaxOverCostOnRestoreOrder,
						DiffCalcMode,
						ModePKU,
						LookupMarkByProducerCost,
						RackingMapTemplateId,
						RackingMapSize,
						RackingMapHideNotPrinted,
						RackingMapPrintProduct,
						RackingMapPrintProducer,
						RackingMapPrintSerialNumber,
						RackingMapPrintPeriod,
						RackingMapPrintQuantity,
						RackingMapPrintSupplier,
						RackingMapPrintCertificates,
						RackingMapPrintDocumentDate,
						RackingMapPrintRetailCost,
						ConfirmDeleteOldOrders,
						DeleteOrdersOlderThan,
						ConfirmDeleteOldWaybills,
						FreeSale,
						CheckMandatoryListAfterUpdate,
						DeleteWaybillsOlderThan,
						OpenRejects,
						OpenWaybills,
						MappingToken,
						ConfirmSendOrders,
						HighlightUnmatchedOrderLines,
						DisplayHello,
						DisplayThankYou,
						DisplayType,
						DisplayMarqueeUnitWait,
						DisplayMarqueeRepeatWait,
						ZReportPeriod,
						GroupWaybillsBySupplier,
						HasMarkupGlobalConfig,
						UseProxy,
						ProxyHost,
						ProxyPort,
						ProxyUserName,
						MinimalRetailPriceForUnpacking,
						ProxyPassword,
						WaybillDocOperatedBy,
						WaybillDocReqestedBy,
						WaybillDocSentBy,
						WaybillDocGotBy,
						WaybillActDocPerson1Position,
						WaybillActDocPerson1Name,
						WaybillActDocPerson2Position,
						WaybillActDocPerson2Name,
						WaybillActDocPerson3Position,
						WaybillActDocPerson3Name,
						WaybillProtocolDocPerson1Name,
						RegistryDocCommitteeMember1,
						RegistryDocCommitteeMember2,
						RegistryDocCommitteeMember3,
						RegistryDocAcceptor,
						RegistryDocType,
						ClientTokenV2,
						DocDir,
						WaybillDir,
						RejectDir,
						ReportDir,
						UseRas,
						RasConnection,
						SbisUsername,
						SbisPassword,
						SbisCert,
						DiadokUsername,
						DiadokPassword,
						DiadokCert,
						DiadokSignerJobTitle,
						JunkPeriod,
						Rounding,
						BarcodeTimeout,
						BarcodeDev,
						CheckRounding,
						KKMTaxation,
						CheckPrintingType,
						CheckPrinter,
						TerminalType,
						Hidden,
						IsNew,
						Version)
					SELECT Id,
						TabbedUI,
						WarnIfOrderedYesterday,
						UseSupplierPriceWithNdsForMarkup,
						CanViewOffersByCatalogName,
						EditAddresses,
						GroupByProduct,
						ShowPriceName,
						TrackRejectChangedDays,
						BaseFromCategory,
						CountDayForWarnOrdered,
						OverCountWarningFactor,
						OverCostWarningPercent,
						MaxOverCostOnRestoreOrder,
						DiffCalcMode,
						ModePKU,
						LookupMarkByProducerCost,
						@priceTagId,
						RackingMapSize,
						RackingMapHideNotPrinted,
						RackingMapPrintProduct,
						RackingMapPrintProducer,
						RackingMapPrintSerialNumber,
						RackingMapPrintPeriod,
						RackingMapPrintQuantity,
						RackingMapPrintSupplier,
						RackingMapPrintCertificates,
						RackingMapPrintDocumentDate,
						RackingMapPrintRetailCost,
						ConfirmDeleteOldOrders,
						DeleteOrdersOlderThan,
						ConfirmDeleteOldWaybills,
						FreeSale,
						CheckMandatoryListAfterUpdate,
						DeleteWaybillsOlderThan,
						OpenRejects,
						OpenWaybills,
						MappingToken,
						ConfirmSendOrders,
						HighlightUnmatchedOrderLines,
						DisplayHello,
						DisplayThankYou,
						DisplayType,
						DisplayMarqueeUnitWait,
						DisplayMarqueeRepeatWait,
						ZReportPeriod,
						GroupWaybillsBySupplier,
						HasMarkupGlobalConfig,
						UseProxy,
						ProxyHost,
						ProxyPort,
						ProxyUserName,
						MinimalRetailPriceForUnpacking,
						ProxyPassword,
						WaybillDocOperatedBy,
						WaybillDocReqestedBy,
						WaybillDocSentBy,
						WaybillDocGotBy,
						WaybillActDocPerson1Position,
						WaybillActDocPerson1Name,
						WaybillActDocPerson2Position,
						WaybillActDocPerson2Name,
						WaybillActDocPerson3Position,
						WaybillActDocPerson3Name,
						WaybillProtocolDocPerson1Name,
						RegistryDocCommitteeMember1,
						RegistryDocCommitteeMember2,
						RegistryDocCommitteeMember3,
						RegistryDocAcceptor,
						RegistryDocType,
						ClientTokenV2,
						DocDir,
						WaybillDir,
						RejectDir,
						ReportDir,
						UseRas,
						RasConnection,
						SbisUsername,
						SbisPassword,
						SbisCert,
						DiadokUsername,
						DiadokPassword,
						DiadokCert,
						DiadokSignerJobTitle,
						JunkPeriod,
						Rounding,
						BarcodeTimeout,
						BarcodeDev,
						CheckRounding,
						KKMTaxation,
						CheckPrintingType,
						CheckPrinter,
						TerminalType,
						Hidden,
						IsNew,
						Version
					FROM Settings
					WHERE RackingMapTemplateId = @id;
				", new { id = x, priceTagId = priceTagId });
				// Item ids are read per tag, after that tag's batch has run. PriceTagItems rows
				// whose PriceTagId is NULL or matches no tag id are never selected, so they are
				// not carried into tmpPriceTagItems.
				var priceTagItems = connection.Query<int>(@"select Id from PriceTagItems where PriceTagId = @id", new { id = x }).ToList();
				// Each item is copied with one statement of its own, keyed by its old integer id.
				priceTagItems.ForEach(xTgs => {
					// Guid.NewGuid() is evaluated as the parameter object is built, so every item
					// gets a distinct new Id. PriceTagId takes the tag's guid captured from the
					// enclosing pass. Version, IsNew and Hidden are reset to 0, 1 and 0, as for
					// the tag itself.
					connection.Execute(@"INSERT INTO tmpPriceTagItems (Id, Position, Name, Text, IsNewLine, TextAlignment, FontSize, Wrap, Bold, Italic, Underline,
							LeftMargin, TopMargin, BottomMargin, RightMargin, BorderThickness, LeftBorder, TopBorder, RightBorder, BottomBorder,
							PriceTagId, IsAutoWidth, Width, IsAutoHeight, Height, Version, IsNew, Hidden)
						SELECT @guidId,
							Position,
							Name,
							Text,
							IsNewLine,
							TextAlignment,
							FontSize,
							Wrap,
							Bold,
							Italic,
							Underline,
							LeftMargin,
							TopMargin,
							BottomMargin,
							RightMargin,
							BorderThickness,
							LeftBorder,
							TopBorder,
							RightBorder,
							BottomBorder,
							@priceTagId,
							IsAutoWidth,
							Width,
							IsAutoHeight,
							Height,
							0 Version,
							1 isNew,
							0 Hidden
						FROM PriceTagItems
						WHERE Id = @id;
					", new { id = xTgs, guidId = Guid.NewGuid(), priceTagId = priceTagId });
				});
			});
			// Copies the rows that refer to no tag, keeping NULL in TemplateId and
			// RackingMapTemplateId. With the per-tag pass, a row whose reference is NULL or an
			// existing tag id is copied by exactly one statement: this one when the column is
			// NULL, otherwise the pass for the matching id. That keeps the primary keys of the
			// copy tables from colliding. This runs even when PriceTags had no rows.
			connection.Execute(@"INSERT INTO tmpPriceTagSettings (
						Id,
						SettingsId,
						AddressId,
						TemplateId,
						Type,
						PrintEmpty,
						HideNotPrinted,
						PrintFullName,
						PrintProduct,
						PrintCountry,
						PrintProducer,
						PrintPeriod,
						PrintProviderDocumentId,
						PrintSupplier,
						PrintSerialNumber,
						PrintDocumentDate,
						Version)
					SELECT Id,
						SettingsId,
						AddressId,
						NULL,
						Type,
						PrintEmpty,
						HideNotPrinted,
						PrintFullName,
						PrintProduct,
						PrintCountry,
						PrintProducer,
						PrintPeriod,
						PrintProviderDocumentId,
						PrintSupplier,
						PrintSerialNumber,
						PrintDocumentDate,
						Version
					FROM PriceTagSettings
					WHERE TemplateId IS NULL;

					INSERT INTO tmpSettings (
						Id,
						TabbedUI,
						WarnIfOrderedYesterday,
						UseSupplierPriceWithNdsForMarkup,
						CanViewOffersByCatalogName,
						EditAddresses,
						GroupByProduct,
						ShowPriceName,
						TrackRejectChangedDays,
						BaseFromCategory,
						CountDayForWarnOrdered,
						OverCountWarningFactor,
						OverCostWarningPercent,
						MaxOverCostOnRestoreOrder,
						DiffCalcMode,
						ModePKU,
						LookupMarkByProducerCost,
						RackingMapTemplateId,
						RackingMapSize,
						RackingMapHideNotPrinted,
						RackingMapPrintProduct,
						RackingMapPrintProducer,
						RackingMapPrintSerialNumber,
						RackingMapPrintPeriod,
						RackingMapPrintQuantity,
						RackingMapPrintSupplier,
						RackingMapPrintCertificates,
						RackingMapPrintDocumentDate,
						RackingMapPrintRetailCost,
						ConfirmDeleteOldOrders,
						DeleteOrdersOlderThan,
						ConfirmDeleteOldWaybills,
						FreeSale,
						CheckMandatoryListAfterUpdate,
						DeleteWaybillsOlderThan,
						OpenRejects,
						OpenWaybills,
						MappingToken,
						ConfirmSendOrders,
						HighlightUnmatchedOrderLines,
						DisplayHello,
						DisplayThankYou,
						DisplayType,
						DisplayMarqueeUnitWait,
						DisplayMarqueeRepeatWait,
						ZReportPeriod,
						GroupWaybillsBySupplier,
						HasMarkupGlobalConfig,
						UseProxy,
						ProxyHost,
						ProxyPort,
						ProxyUserName,
						MinimalRetailPriceForUnpacking,
						ProxyPassword,
						WaybillDocOperatedBy,
						WaybillDocReqestedBy,
						WaybillDocSentBy,
						WaybillDocGotBy,
						WaybillActDocPerson1Position,
						WaybillActDocPerson1Name,
						WaybillActDocPerson2Position,
						WaybillActDocPerson2Name,
						WaybillActDocPerson3Position,
						WaybillActDocPerson3Name,
						WaybillProtocolDocPerson1Name,
						RegistryDocCommitteeMember1,
						RegistryDocCommitteeMember2,
						RegistryDocCommitteeMember3,
						RegistryDocAcceptor,
						RegistryDocType,
						ClientTokenV2,
						DocDir,
						WaybillDir,
						RejectDir,
						ReportDir,
						UseRas,
						RasConnection,
						SbisUsername,
						SbisPassword,
						SbisCert,
						DiadokUsername,
						DiadokPassword,
						DiadokCert,
						DiadokSignerJobTitle,
						JunkPeriod,
						Rounding,
						BarcodeTimeout,
						BarcodeDev,
						CheckRounding,
						KKMTaxation,
						CheckPrintingType,
						CheckPrinter,
						TerminalType,
						Hidden,
						IsNew,
						Version)
					SELECT Id,
						TabbedUI,
						WarnIfOrderedYesterday,
						UseSupplierPriceWithNdsForMarkup,
						CanViewOffersByCatalogName,
						EditAddresses,
						GroupByProduct,
						ShowPriceName,
						TrackRejectChangedDays,
						BaseFromCategory,
						CountDayForWarnOrdered,
						OverCountWarningFactor,
						OverCostWarningPercent,
						MaxOverCostOnRestoreOrder,
						DiffCalcMode,
						ModePKU,
						LookupMarkByProducerCost,
						NULL,
						RackingMapSize,
						RackingMapHideNotPrinted,
						RackingMapPrintProduct,
						RackingMapPrintProducer,
						RackingMapPrintSerialNumber,
						RackingMapPrintPeriod,
						RackingMapPrintQuantity,
						RackingMapPrintSupplier,
						RackingMapPrintCertificates,
						RackingMapPrintDocumentDate,
						RackingMapPrintRetailCost,
						ConfirmDeleteOldOrders,
						DeleteOrdersOlderThan,
						ConfirmDeleteOldWaybills,
						FreeSale,
						CheckMandatoryListAfterUpdate,
						DeleteWaybillsOlderThan,
						OpenRejects,
						OpenWaybills,
						MappingToken,
						ConfirmSendOrders,
						HighlightUnmatchedOrderLines,
						DisplayHello,
						DisplayThankYou,
						DisplayType,
						DisplayMarqueeUnitWait,
						DisplayMarqueeRepeatWait,
						ZReportPeriod,
						GroupWaybillsBySupplier,
						HasMarkupGlobalConfig,
						UseProxy,
						ProxyHost,
						ProxyPort,
						ProxyUserName,
						MinimalRetailPriceForUnpacking,
						ProxyPassword,
						WaybillDocOperatedBy,
						WaybillDocReqestedBy,
						WaybillDocSentBy,
						WaybillDocGotBy,
						WaybillActDocPerson1Position,
						WaybillActDocPerson1Name,
						WaybillActDocPerson2Position,
						WaybillActDocPerson2Name,
						WaybillActDocPerson3Position,
						WaybillActDocPerson3Name,
						WaybillProtocolDocPerson1Name,
						RegistryDocCommitteeMember1,
						RegistryDocCommitteeMember2,
						RegistryDocCommitteeMember3,
						RegistryDocAcceptor,
						RegistryDocType,
						ClientTokenV2,
						DocDir,
						WaybillDir,
						RejectDir,
						ReportDir,
						UseRas,
						RasConnection,
						SbisUsername,
						SbisPassword,
						SbisCert,
						DiadokUsername,
						DiadokPassword,
						DiadokCert,
						DiadokSignerJobTitle,
						JunkPeriod,
						Rounding,
						BarcodeTimeout,
						BarcodeDev,
						CheckRounding,
						KKMTaxation,
						CheckPrintingType,
						CheckPrinter,
						TerminalType,
						Hidden,
						IsNew,
						Version
					FROM Settings
					WHERE RackingMapTemplateId IS NULL;");

			// Runs only after every copy is filled, since all the INSERT...SELECT statements above
			// read from the originals. Each original is dropped before its copy is renamed,
			// because the rename needs the name to be free. After this batch the four tables carry
			// guid keys under their old names, and the type check at the top of Up will return
			// early on any later run.
			connection.Execute(
				@"
				DROP TABLE PriceTags;
				ALTER TABLE tmpPriceTags RENAME TO PriceTags;

				DROP TABLE Settings;
				ALTER TABLE tmpSettings RENAME TO Settings;

				DROP TABLE PriceTagSettings;
				ALTER TABLE tmpPriceTagSettings RENAME TO PriceTagSettings;

				DROP TABLE PriceTagItems;
				ALTER TABLE tmpPriceTagItems RENAME TO PriceTagItems;");

			// Only the non-SQLite copies need this step. The tables created in that branch carry
			// just their primary keys, so the index on SettingsId is added to the renamed
			// PriceTagSettings here. No index is added on SQLite by this method.
			if (!connection.IsSqlite())
				connection.Execute(@"ALTER TABLE PriceTagSettings ADD INDEX PriceTagSettingsId (SettingsId);");
		}
	}
}
