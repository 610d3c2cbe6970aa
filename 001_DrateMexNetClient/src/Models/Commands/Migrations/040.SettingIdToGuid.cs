/*
 * Schema migration that turns the integer primary key of Settings, and of the MarkupConfigs,
 * PriceTagSettings and WaybillSettings tables that point to it, into Guid keys. Up first reads the
 * type of Settings.Id through NHibernate schema metadata and returns at once if that type is
 * already uniqueidentifier or char. Otherwise it moves the local and debug columns of Settings
 * into a new LocalSettings table, then rebuilds each table the same way: create a tmp table with a
 * Guid Id, copy the rows across, drop the old table and rename the copy. Each DDL step has two
 * variants picked by connection.IsSqlite(): SQLite types in one, MySQL-style types plus explicit
 * SettingsId indexes in the other. A settings Guid made once in Up is written as SettingsId into
 * every copied child row.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using NHibernate;
using NHibernate.Tool.hbm2ddl;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels;
using Dapper;
using NHibernate.Dialect;
using NHibernate.Dialect.Schema;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	/// <summary>
	/// Implements ISchemaMigration with a single Up step. Up takes its SQL dialect from the
	/// NHibernate configuration held here, so an instance must have a non-null configuration before
	/// Up is called.
	/// </summary>
	public class SettingIdToGuid : ISchemaMigration
	{
		/// <summary>
		/// Only read in Up, to pick the NHibernate Dialect used for schema metadata. Up
		/// dereferences it without a null check.
		/// </summary>
		private NHibernate.Cfg.Configuration Configuration { get; set; }
		/// <summary>
		/// Fixed ordering value reported by this migration. It does not depend on the configuration
		/// or the connection.
		/// </summary>
		public uint ExecuteOrder => 11;

		/// <summary>
		/// Takes the configuration from the application-wide AppBootstrapper.NHibernate object. A
		/// call written as new SettingIdToGuid() binds here and not to the optional-parameter
		/// overload, because C# prefers the candidate that needs no default arguments filled in.
		/// </summary>
		public SettingIdToGuid()
		{
			Configuration = AppBootstrapper.NHibernate.Configuration;
		}

		/// <summary>
		/// Lets a caller supply the configuration directly. The default of null is only used when a
		/// caller passes null explicitly or names the parameter. In that case Configuration stays
		/// null and Up throws when it reads Configuration.Properties.
		/// </summary>
		public SettingIdToGuid(NHibernate.Cfg.Configuration configuration = null)
		{
			Configuration = configuration;
		}


		/// <summary>
		/// Runs every step on the given connection in a fixed order and opens no transaction of its
		/// own. Steps that read from a table must run before the step that drops that table, and
		/// the settings Guid must exist before any child table is copied.
		/// </summary>
		public void Up(DbConnection connection)
		{
			// The dialect is built from the configuration properties so that the metadata query
			// matches the database behind the connection. That is the only use of Configuration.
			var databaseMetadata = new DatabaseMetadata(connection, Dialect.GetDialect(Configuration.Properties));
			// Looks up Settings with null catalog and schema and an unquoted name, so the table is
			// resolved in the connection's default schema.
			var tableMetadata = databaseMetadata.GetTableMetadata("Settings", null, null, false);
			var idTypeName = tableMetadata.GetColumnMetadata("Id").TypeName;
			// Acts as the guard against running twice. After a first run Settings.Id is created as
			// UNIQUEIDENTIFIER on SQLite or char(36) otherwise, and a schema whose Id already has
			// one of these type names is left untouched. Any other type name, such as an integer
			// type, lets the conversion go ahead.
			if (idTypeName == "uniqueidentifier" || idTypeName == "char")
				return;

			// A single Guid is shared by all rows copied into LocalSettings. If Settings held more
			// than one row, each copy would get this same value.
			var localSettingId = Guid.NewGuid();
			if (connection.IsSqlite())
			{
				// DROP TABLE IF EXISTS clears a LocalSettings left behind by an earlier attempt,
				// so the CREATE that follows does not fail on an existing table. The date defaults
				// of '0001-01-01 00:00:00' give new rows a non-null value for each sync timestamp.
				connection.Execute(@"DROP TABLE IF EXISTS LocalSettings;
					CREATE TABLE LocalSettings (
						Id                    UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
						LastSync              DATETIME DEFAULT '0001-01-01 00:00:00' NOT NULL,
						ServerLastSync        DATETIME DEFAULT '0001-01-01 00:00:00' NOT NULL,
						LastUpdate            DATETIME,
						LastLeaderCalculation DATETIME DEFAULT '0001-01-01 00:00:00' NOT NULL,
						DebugTimeout          DOUBLE DEFAULT 0 NOT NULL,
						DebugFault            BOOL DEFAULT 0 NOT NULL,
						DebugKKMFault         BOOL DEFAULT 0 NOT NULL,
						DebugLoud             BOOL DEFAULT 0 NOT NULL,
						DebugUseTestSign      BOOL DEFAULT 0 NOT NULL,
						DebugDiadokSignerINN  TEXT,
						DebugStopSync         BOOL DEFAULT 0 NOT NULL,
						DebugDownloadPart     INT  DEFAULT 0 NOT NULL
					);
				");
			}
			else
			{
				// Same column set as the SQLite branch, written with MySQL-style types. tinyint(1)
				// holds the flags, char(36) holds the Guid in text form, and the key is declared
				// through a separate PRIMARY KEY clause.
				connection.Execute(
					@"DROP TABLE IF EXISTS LocalSettings;
					CREATE TABLE localsettings (
						Id char(36) NOT NULL,
						LastSync datetime NOT NULL DEFAULT '0001-01-01 00:00:00',
						ServerLastSync datetime NOT NULL DEFAULT '0001-01-01 00:00:00',
						LastUpdate datetime DEFAULT NULL,
						LastLeaderCalculation datetime NOT NULL DEFAULT '0001-01-01 00:00:00',
						DebugTimeout double NOT NULL DEFAULT 0,
						DebugFault tinyint(1) NOT NULL DEFAULT 0,
						DebugKKMFault tinyint(1) NOT NULL DEFAULT 0,
						DebugLoud tinyint(1) NOT NULL DEFAULT 0,
						DebugUseTestSign tinyint(1) NOT NULL DEFAULT 0,
						DebugDiadokSignerINN varchar(255) DEFAULT NULL,
						DebugStopSync tinyint(1) NOT NULL DEFAULT 0,
						DebugDownloadPart int(11) NOT NULL DEFAULT 0,
						PRIMARY KEY (Id)
					);
				");
			}

			// Copies the sync timestamps and debug flags out of Settings before Settings is
			// rebuilt. This has to happen first, because the tmpSettings statement below drops
			// Settings and leaves these columns out of the new table. Dapper binds @localSettingId
			// by name from the anonymous object.
			connection.Execute(@"INSERT INTO LocalSettings (
					Id,
					LastSync,
					ServerLastSync,
					LastUpdate,
					LastLeaderCalculation,
					DebugTimeout,
					DebugFault,
					DebugKKMFault,
					DebugLoud,
					DebugUseTestSign,
					DebugDiadokSignerINN,
					DebugStopSync,
					DebugDownloadPart)
				SELECT @localSettingId,
					LastSync,
					ServerLastSync,
					LastUpdate,
					LastLeaderCalculation,
					DebugTimeout,
					DebugFault,
					DebugKKMFault,
					DebugLoud,
					DebugUseTestSign,
					DebugDiadokSignerINN,
					DebugStopSync,
					DebugDownloadPart
				FROM Settings;", new { localSettingId });

			// The new key of the settings row. The same value is also written as SettingsId into
			// every MarkupConfigs, PriceTagSettings and WaybillSettings row copied below. That
			// keeps each child linked to the rebuilt Settings row even though the old integer Id
			// is thrown away.
			var settingId = Guid.NewGuid();
			if (connection.IsSqlite())
			{
				// Holds the Settings columns that stay after the move, with a Guid Id plus Hidden,
				// IsNew and Version. The local and debug columns copied into LocalSettings are
				// absent, so they disappear from Settings when it is replaced.
				connection.Execute(@"DROP TABLE IF EXISTS tmpSettings;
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
						RackingMapTemplateId             INTEGER,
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
			else
			{
				// In this variant Version is NOT NULL with no default, so any insert must supply
				// it. The copy below does this by passing a literal 0.
				connection.Execute(
					@"DROP TABLE IF EXISTS tmpSettings;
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
						RackingMapTemplateId int(10) UNSIGNED DEFAULT NULL,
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
			// One batch copies the rows, drops Settings and renames tmpSettings to Settings. Only
			// the Id is new. Hidden, IsNew and Version come from the literals 0, and every other
			// column is copied unchanged by position. After the rename the old integer Id is gone,
			// so child rows cannot be matched to settings by that Id any more. That is why the
			// child copies below use the settingId parameter.
			connection.Execute(
				@"INSERT INTO tmpSettings (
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
				SELECT @settingId,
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
					0 Hidden,
					0 IsNew,
					0 Version
				FROM Settings;
				DROP TABLE Settings;
				ALTER TABLE tmpSettings RENAME TO Settings;", new { settingId });

			// The child tables follow the same create-copy-drop-rename pattern. SettingsId becomes
			// a Guid column, while AddressId and MarkupGroupId stay integers because their target
			// tables are not converted here.
			if (connection.IsSqlite())
			{
				connection.Execute(@"DROP TABLE IF EXISTS tmpMarkupConfigs;
					CREATE TABLE tmpMarkupConfigs(
						Id                UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
						Version           INT  DEFAULT 0 NOT NULL,
						Begin             NUMERIC          DEFAULT 0 NOT NULL,
						End               NUMERIC          DEFAULT 0 NOT NULL,
						AddressId         INTEGER,
						Markup            NUMERIC          DEFAULT 0 NOT NULL,
						MaxMarkup         NUMERIC          DEFAULT 0 NOT NULL,
						MaxSupplierMarkup NUMERIC          DEFAULT 0 NOT NULL,
						Type              INT              DEFAULT 0 NOT NULL,
						SettingsId        UNIQUEIDENTIFIER,
						MarkupGroupId     INTEGER
					);
				");
			}
			else
			{
				// Version is NOT NULL without a default here, matching the literal 0 supplied by
				// the copy below.
				connection.Execute(
					@"DROP TABLE IF EXISTS tmpMarkupConfigs;
					CREATE TABLE tmpMarkupConfigs(
						Id char(36) NOT NULL,
						Version int(11) NOT NULL,
						Begin decimal(19, 5) NOT NULL DEFAULT 0.00000,
						End decimal(19, 5) NOT NULL DEFAULT 0.00000,
						AddressId int(10) UNSIGNED DEFAULT NULL,
						Markup decimal(19, 5) NOT NULL DEFAULT 0.00000,
						MaxMarkup decimal(19, 5) NOT NULL DEFAULT 0.00000,
						MaxSupplierMarkup decimal(19, 5) NOT NULL DEFAULT 0.00000,
						Type int(11) NOT NULL DEFAULT 0,
						SettingsId char(36) DEFAULT NULL,
						MarkupGroupId int(10) UNSIGNED DEFAULT NULL,
						PRIMARY KEY (Id)
					);
				");
			}
			// Maps each old integer MarkupConfigs Id to its new Guid. For example, old rows 3 and
			// 7 become {3 → g1, 7 → g2}, g1 is inserted for row 3, g2 for row 7, and both rows get
			// SettingsId = settingId. Dictionary.Add throws if the same old Id appears twice.
			var markupConfigIds = new Dictionary<int, Guid>();
			// ToList gives a List<int> so that List.ForEach can run. Dapper buffers Query results
			// by default, so the reader is finished before the per-row inserts run on the same
			// connection. An empty MarkupConfigs table means no inserts, and the table is still
			// replaced by the empty copy.
			connection.Query<int>("select Id from MarkupConfigs").ToList().ForEach(x => {
				markupConfigIds.Add(x, Guid.NewGuid());
				// Copies one old row, picked by its integer Id, under its new Guid. The old
				// SettingsId value is not read: every row is given the single settingId created
				// above, and Version is set to 0.
				connection.Execute(@"INSERT INTO tmpMarkupConfigs (Id, Begin, End, AddressId, Markup, MaxMarkup,
						MaxSupplierMarkup, Type, SettingsId, MarkupGroupId, Version)
					SELECT @guidId,
						Begin,
						End,
						AddressId,
						Markup,
						MaxMarkup,
						MaxSupplierMarkup,
						Type,
						@settingId,
						MarkupGroupId,
						0 Version
					FROM MarkupConfigs
					WHERE Id = @id;", new { id = x, guidId = markupConfigIds[x], settingId });
			});
			// Replaces the old table only after every row has been copied, since each insert above
			// reads MarkupConfigs by its integer Id.
			connection.Execute(
				@"DROP TABLE MarkupConfigs;
				ALTER TABLE tmpMarkupConfigs RENAME TO MarkupConfigs;");
			// The index on SettingsId is added only on the non-SQLite side, right after the rename
			// so that it lands on the final table name. The SQLite MarkupConfigs gets no such
			// index in this migration.
			if (!connection.IsSqlite())
			{
				connection.Execute(@"ALTER TABLE MarkupConfigs ADD INDEX SettingsId (SettingsId);");
			}

			// PriceTagSettings uses the same pattern. SettingsId becomes a Guid, while AddressId
			// and TemplateId stay integer columns. On SQLite, Version defaults to 0.
			if (connection.IsSqlite())
			{
				connection.Execute(@"DROP TABLE IF EXISTS tmpPriceTagSettings;
					CREATE TABLE tmpPriceTagSettings (
						Id                      UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
						Version                 INT  DEFAULT 0 NOT NULL,
						SettingsId              UNIQUEIDENTIFIER,
						AddressId               INTEGER,
						TemplateId              INTEGER,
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
				");
			}
			else
			{
				// The MySQL-style variant declares Version as NOT NULL with no default, so the
				// per-row copy must write the literal 0 into it.
				connection.Execute(
					@"DROP TABLE IF EXISTS tmpPriceTagSettings;
					CREATE TABLE tmpPriceTagSettings (
						Id char(36) NOT NULL,
						Version int(11) NOT NULL,
						SettingsId char(36) DEFAULT NULL,
						AddressId int(10) UNSIGNED DEFAULT NULL,
						TemplateId int(10) UNSIGNED DEFAULT NULL,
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
				");
			}
			
			// Old integer PriceTagSettings Id to new Guid, filled one entry per row inside the
			// loop. Each entry's value is passed as guidId to the insert for that row.
			var priceTagSettingIds = new Dictionary<int, Guid>();
			connection.Query<int>("select Id from PriceTagSettings").ToList().ForEach(x => {
				priceTagSettingIds.Add(x, Guid.NewGuid());
				// The old SettingsId of the row is replaced with the settingId parameter. All the
				// print flags, Type, TemplateId and AddressId are copied unchanged, and Version
				// starts at 0.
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
				SELECT @guidId,
					@settingId,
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
					0 Version
				FROM PriceTagSettings
				WHERE Id = @id;", new { id = x, guidId = priceTagSettingIds[x], settingId });
			});
			// The drop and rename happen after every PriceTagSettings row has been copied, because
			// the per-row inserts select from the old table by its integer Id.
			connection.Execute(
				@"DROP TABLE PriceTagSettings;
			ALTER TABLE tmpPriceTagSettings RENAME TO PriceTagSettings;");
			// Index on SettingsId added only on the non-SQLite branch, after the rename.
			if (!connection.IsSqlite())
			{
				connection.Execute(@"ALTER TABLE PriceTagSettings ADD INDEX SettingsId (SettingsId);");
			}

			// WaybillSettings uses the same create-copy-drop-rename pattern. BelongsToAddressId
			// stays an integer, and SettingsId becomes a Guid column.
			if (connection.IsSqlite())
			{
				connection.Execute(@"DROP TABLE IF EXISTS tmpWaybillSettings;
						CREATE TABLE tmpWaybillSettings (
						Id                            UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
						Version                       INT  DEFAULT 0 NOT NULL,
						Name                          TEXT,
						Address                       TEXT,
						OrgAddress                    TEXT,
						Inn                           TEXT,
						Director                      TEXT,
						Accountant                    TEXT,
						BelongsToAddressId            INTEGER,
						SettingsId                    UNIQUEIDENTIFIER,
						Taxation                      INT  DEFAULT 0 NOT NULL,
						IncludeNds                    BOOL DEFAULT 1 NOT NULL,
						IncludeNdsForVitallyImportant BOOL DEFAULT 1 NOT NULL
					);
				");
			}
			else
			{
				// The Guid is held as char(36) for both Id and SettingsId, consistent with the
				// other tables rebuilt on this branch.
				connection.Execute(
					@"DROP TABLE IF EXISTS tmpWaybillSettings;
					CREATE TABLE tmpWaybillSettings (
						Id char(36) NOT NULL,
						Version int(11) NOT NULL,
						Name varchar(255) DEFAULT NULL,
						Address varchar(255) DEFAULT NULL,
						OrgAddress varchar(255) DEFAULT NULL,
						Inn varchar(255) DEFAULT NULL,
						Director varchar(255) DEFAULT NULL,
						Accountant varchar(255) DEFAULT NULL,
						BelongsToAddressId int(10) UNSIGNED DEFAULT NULL,
						SettingsId char(36) DEFAULT NULL,
						Taxation int(11) NOT NULL DEFAULT 0,
						IncludeNds tinyint(1) NOT NULL DEFAULT 1,
						IncludeNdsForVitallyImportant tinyint(1) NOT NULL DEFAULT 1,
						PRIMARY KEY (Id)
					);
				");
			}
			// Old integer WaybillSettings Id to new Guid. Each new Guid comes from Guid.NewGuid()
			// as its row is visited, so the copied rows keep no trace of their old integer key.
			var waybillSettingsIds = new Dictionary<int, Guid>();
			connection.Query<int>("select Id from WaybillSettings").ToList().ForEach(x => {
				waybillSettingsIds.Add(x, Guid.NewGuid());
				// Copies one row under its new Guid, with SettingsId set to the settings Guid
				// created earlier and Version set to 0. The tax and NDS flags and the organisation
				// text fields are carried over as they are.
				connection.Execute(@"INSERT INTO tmpWaybillSettings (
						Id,
						Name,
						Address,
						OrgAddress,
						Inn,
						Director,
						Accountant,
						BelongsToAddressId,
						Taxation,
						IncludeNds,
						IncludeNdsForVitallyImportant,
						SettingsId,
						Version)
					SELECT @guidId,
						Name,
						Address,
						OrgAddress,
						Inn,
						Director,
						Accountant,
						BelongsToAddressId,
						Taxation,
						IncludeNds,
						IncludeNdsForVitallyImportant,
						@settingId,
						0 Version
					FROM WaybillSettings
					WHERE Id = @id;", new { id = x, guidId = waybillSettingsIds[x], settingId });
			});
			// The last rebuild. Once it runs, Settings and all three child tables use Guid keys.
			// This means a later run of Up finds a Guid-typed Settings.Id and returns at the type
			// check.
			connection.Execute(
				@"DROP TABLE WaybillSettings;
			ALTER TABLE tmpWaybillSettings RENAME TO WaybillSettings;");
			// Index on WaybillSettings.SettingsId added only on the non-SQLite branch, as for the
			// other two child tables.
			if (!connection.IsSqlite())
			{
				connection.Execute(@"ALTER TABLE WaybillSettings ADD INDEX SettingsId (SettingsId);");
			}
		}
	}
}
