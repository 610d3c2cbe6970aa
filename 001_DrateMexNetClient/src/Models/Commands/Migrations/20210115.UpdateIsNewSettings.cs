/*
 * Rebuilds five SQLite tables (Settings, PriceTags, PriceTagItems, MarkupGroups and
 * MarkupAssortment) so that each declares Hidden, IsNew and Version as NOT NULL columns with
 * defaults, while keeping every existing row. Up first returns for non-SQLite connections. It then
 * reads the live schema through NHibernate's metadata API and skips the rebuild when Settings.Id
 * is reported as an int or integer column. Otherwise a single Dapper call runs one SQL script that
 * creates tmp copies, fills them with INSERT ... SELECT, and then drops each original and renames
 * its copy into place. The only state involved is the database itself and the app-wide NHibernate
 * configuration used to pick the SQL dialect.
 */
using System;
using System.Data.Common;
using DrateMex.Net.Client.Helpers;
using Dapper;
using NHibernate;
using NHibernate.Tool.hbm2ddl;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	/// <summary>
	/// Implements IDataMigration with a single Up method and an ordering constant. It holds no
	/// fields, so each call to Up depends only on the connection passed in and the database's
	/// current schema. The rebuild keeps each table's rows and Id values. PriceTagItems rows that
	/// point to PriceTags through PriceTagId, and MarkupAssortment rows that point to MarkupGroups
	/// through MarkupGroupId, therefore still match after the swap. The new tables declare no
	/// foreign keys.
	/// </summary>
	public class UpdateIsNewSettings : IDataMigration
	{
		/// <summary>
		/// Fixed value 15 reported through IDataMigration; nothing in this class reads it, and as a
		/// uint it cannot be negative.
		/// </summary>
		public uint ExecuteOrder => 15;

		/// <summary>
		/// The connection is used directly for both the schema read and the script. This method
		/// never disposes it, so its lifetime stays with the caller. Nothing here catches
		/// exceptions, so a failure in the metadata lookup or in any statement of the script
		/// propagates out of Up unchanged. Any transaction around the call also belongs to the
		/// caller.
		/// </summary>
		public void Up(DbConnection connection)
		{
			// Read before the SQLite check, but it is only needed for its Properties, which carry
			// the configured dialect that the metadata reader below uses to interpret the schema.
			var cfg = AppBootstrapper.NHibernate.Configuration;
			// Only SQLite databases get the rebuild, because SQLite's ALTER TABLE cannot change an
			// existing column's constraints or defaults; the table has to be recreated and renamed
			// instead. On any other database Up returns before reading metadata or issuing SQL,
			// leaving the schema as it is.
			if (!connection.IsSqlite())
				return;

			// Builds a schema reader over the same connection, choosing the dialect from the
			// configuration's properties so that column type names are read the way that dialect
			// reports them.
			var meta = new DatabaseMetadata(connection, NHibernate.Dialect.Dialect.GetDialect(cfg.Properties));
			// Looks up the table by the class name, since nameof yields "Settings", with null
			// schema and catalog and an unquoted name. Renaming the Settings class would change
			// which table this inspects. The lookup expects the table and its Id column to exist
			// already.
			var tableMetadata = meta.GetTableMetadata(nameof(Settings), default, default, false);
			// nameof gives "Id". The declared type name reported for this single column is the
			// only thing that decides whether the rebuild runs.
			var idType = tableMetadata.GetColumnMetadata(nameof(Settings.Id)).TypeName;
			// Exact string match against two lowercase spellings. For example, a database whose
			// Settings.Id reports "integer" returns here untouched, while one reporting
			// "UNIQUEIDENTIFIER" falls through and has all five tables rebuilt with
			// UNIQUEIDENTIFIER primary keys. No other column or table is inspected, so the other
			// four tables are rebuilt or skipped purely on this Settings.Id result.
			if (idType == "int" || idType == "integer")
				return;

            // Sent as one command text, and the order matters. DROP TABLE IF EXISTS clears
            // leftover tmp tables so CREATE cannot collide with them. All five copies run before
            // any original is dropped, so every source is still readable; only then is each
            // original dropped and its copy renamed. INSERT and SELECT lists pair columns by
            // position, not by name, and isNew matches IsNew because SQLite names are
            // case-insensitive. Columns left out of both lists are lost. DEFAULT applies only when
            // a column is omitted, not to copied NULLs.
            connection.Execute(@"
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
					ShowRelatedProducts              BOOL DEFAULT 0 NOT NULL,
					Hidden                           BOOL DEFAULT 0 NOT NULL,
					IsNew                            BOOL DEFAULT 0 NOT NULL,
					Version                          INT  DEFAULT 0 NOT NULL
				);

				DROP TABLE IF EXISTS tmpPriceTags;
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

				DROP TABLE IF EXISTS tmpMarkupGroups;
				CREATE TABLE tmpMarkupGroups(
					Id                UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
					Name              TEXT,
					AddressId         INTEGER,
					Hidden            BOOL DEFAULT 0 NOT NULL,
					IsNew             BOOL DEFAULT 0 NOT NULL,
					Version           INT  DEFAULT 0 NOT NULL
				);

				DROP TABLE IF EXISTS tmpMarkupAssortment;
				CREATE TABLE tmpMarkupAssortment(
					Id                UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
					AddressId         INTEGER,
					MarkupGroupId     UNIQUEIDENTIFIER,
					ProductId         UNIQUEIDENTIFIER,
					MnnId             INTEGER,
					CategoryId        INTEGER,
					Hidden            BOOL DEFAULT 0 NOT NULL,
					IsNew             BOOL DEFAULT 0 NOT NULL,
					Version           INT  DEFAULT 0 NOT NULL
				);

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
					ShowRelatedProducts,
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
					ShowRelatedProducts,
					Hidden,
					IsNew,
					Version
				FROM Settings;

				INSERT INTO tmpPriceTags (Id, Name, Height, Width, TagType, BorderThickness, Error, Version, IsNew, Hidden)
				SELECT Id,
					Name,
					Height,
					Width,
					TagType,
					BorderThickness,
					Error,
					Version,
					isNew,
					Hidden
				FROM PriceTags;

				INSERT INTO tmpPriceTagItems (Id, Position, Name, Text, IsNewLine, TextAlignment, FontSize, Wrap, Bold, Italic, Underline,
						LeftMargin, TopMargin, BottomMargin, RightMargin, BorderThickness, LeftBorder, TopBorder, RightBorder, BottomBorder,
						PriceTagId, IsAutoWidth, Width, IsAutoHeight, Height, Version, IsNew, Hidden)
				SELECT Id,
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
					PriceTagId,
					IsAutoWidth,
					Width,
					IsAutoHeight,
					Height,
					Version,
					isNew,
					Hidden
				FROM PriceTagItems;

				INSERT INTO tmpMarkupGroups (Id, Name, AddressId, Version, IsNew, Hidden)
				SELECT Id,
					Name,
					AddressId,
					Version,
					isNew,
					Hidden
				FROM MarkupGroups;

				INSERT INTO tmpMarkupAssortment (Id, AddressId, MarkupGroupId, ProductId, MnnId, CategoryId, Version, IsNew, Hidden)
				SELECT Id,
					AddressId,
					MarkupGroupId,
					ProductId,
					MnnId,
					CategoryId,
					Version,
					isNew,
					Hidden
				FROM MarkupAssortment;

				DROP TABLE Settings;
				ALTER TABLE tmpSettings RENAME TO Settings;

				DROP TABLE PriceTags;
				ALTER TABLE tmpPriceTags RENAME TO PriceTags;

				DROP TABLE PriceTagItems;
				ALTER TABLE tmpPriceTagItems RENAME TO PriceTagItems;

				DROP TABLE MarkupGroups;
				ALTER TABLE tmpMarkupGroups RENAME TO MarkupGroups;

				DROP TABLE MarkupAssortment;
				ALTER TABLE tmpMarkupAssortment RENAME TO MarkupAssortment;
			");
		}
	}
}
