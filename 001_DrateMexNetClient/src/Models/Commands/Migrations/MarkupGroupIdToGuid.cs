/*
 * Schema migration, order 13, that turns MarkupGroups ids from integers into GUIDs and carries
 * MarkupConfigs and MarkupAssortment along. It reads the live column types through NHibernate
 * metadata and does nothing if the id is already a GUID type. Settings ids are converted first
 * when needed, since the new configs table references them as GUIDs. New tables are built under
 * tmp names, filled row by row with fresh GUIDs, and then swapped in for the originals.
 */
namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	using System;
	using System.Collections.Generic;
	using System.Data.Common;
	using System.Linq;
	using Client.Helpers;
	using Dapper;
	using Dapper.Contrib.Extensions;
	using NHibernate.Tool.hbm2ddl;

	public class MarkupGroupIdToGuid : ISchemaMigration
	{
		/// <summary>
		/// Supplies the properties from which the NHibernate dialect for reading schema metadata is
		/// chosen.
		/// </summary>
		private NHibernate.Cfg.Configuration Configuration;

		public uint ExecuteOrder => 13;

		/// <summary>
		/// Takes the configuration from the application bootstrapper.
		/// </summary>
		public MarkupGroupIdToGuid()
		{
			Configuration = AppBootstrapper.NHibernate.Configuration;
		}

		/// <summary>
		/// Lets the caller pass the configuration instead of using the bootstrapper's.
		/// </summary>
		public MarkupGroupIdToGuid(NHibernate.Cfg.Configuration configuration=null)
		{
			Configuration = configuration;
		}

		public void Up(DbConnection connection)
		{
			var info = new DatabaseMetadata(connection, NHibernate.Dialect.Dialect.GetDialect(Configuration.Properties));
			var metadata = info.GetTableMetadata("MarkupGroups", null, null, false);
			var column = metadata.GetColumnMetadata("Id");
			var columnType = column.TypeName;

			// "uniqueidentifier" and "char" are the id types this migration itself creates (SQLite
			// and the other dialect), so a second run stops here.
			if (columnType == "uniqueidentifier" || columnType == "char")
				return;

			metadata = info.GetTableMetadata("Settings", null, null, false);
			column = metadata.GetColumnMetadata("Id");
			columnType = column.TypeName;

			// tmpMarkupConfigs.SettingsId is a GUID column, so Settings must already use GUID ids.
			// SettingIdToGuid is run inline and its type name is inserted into SchemaMigration.
			if(columnType != "uniqueidentifier" && columnType != "char") {
				var m = new SettingIdToGuid(Configuration);
				m.Up(connection);
				connection.Insert(new SchemaMigration(m.GetType().FullName));
			}

			// Same three tables in two dialects: SQLite uses UNIQUEIDENTIFIER, NUMERIC and BOOL,
			// and the other branch uses char(36), decimal(19,5) and tinyint(1). Any leftover tmp
			// tables are dropped first.
			if(NHHelper.IsSqlite(connection)) {
				connection.Execute(@"DROP TABLE IF EXISTS tmpMarkupGroups;
					CREATE TABLE tmpMarkupGroups(
						Id                UNIQUEIDENTIFIER PRIMARY KEY NOT NULL,
						Name              TEXT,
						AddressId         INTEGER,
						Hidden            BOOL DEFAULT 0 NOT NULL,
						IsNew             BOOL DEFAULT 0 NOT NULL,
						Version           INT  DEFAULT 0 NOT NULL
					);

					DROP TABLE IF EXISTS tmpMarkupConfigs;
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
						MarkupGroupId     UNIQUEIDENTIFIER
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
				");
			} else {
				connection.Execute(@"DROP TABLE IF EXISTS tmpMarkupGroups;
					CREATE TABLE tmpMarkupGroups(
						Id char(36) NOT NULL,
						Name varchar(255) DEFAULT NULL,
						AddressId int(10) UNSIGNED DEFAULT NULL,
						Version int(11) NOT NULL,
						Hidden tinyint(1) NOT NULL DEFAULT 0,
						IsNew tinyint(1) NOT NULL DEFAULT 0,
						PRIMARY KEY (Id)
					);

					DROP TABLE IF EXISTS tmpMarkupConfigs;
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
						MarkupGroupId  char(36) DEFAULT NULL,
						PRIMARY KEY (Id)
					);

					DROP TABLE IF EXISTS tmpMarkupAssortment;
					CREATE TABLE tmpMarkupAssortment(
						Id char(36) NOT NULL,
						AddressId int(10) UNSIGNED DEFAULT NULL,
						MarkupGroupId char(36) DEFAULT NULL,
						ProductId char(36) DEFAULT NULL,
						MnnId int(10) UNSIGNED DEFAULT NULL,
						CategoryId int(10) UNSIGNED DEFAULT NULL,
						Version int(11) NOT NULL,
						Hidden tinyint(1) NOT NULL DEFAULT 0,
						IsNew tinyint(1) NOT NULL DEFAULT 0,
						PRIMARY KEY (Id)
					);
				");
			}

			// Maps each old integer group id to the GUID it receives.
			var markupGroupsIds = new Dictionary<int, Guid>();
			var ids = connection.Query<int>("select Id from MarkupGroups").ToList();
			// Each old group gets a new GUID, inserted with Version 0, IsNew 1 and Hidden 0. Its
			// configs keep their own Id, but MarkupGroupId is rewritten. Example: group 5 becomes
			// GUID g, and every config with MarkupGroupId 5 gets g.
			ids.ForEach(x => {
				var markupGroupId = Guid.NewGuid();
				markupGroupsIds.Add(x, markupGroupId);
				connection.Execute(@"INSERT INTO tmpMarkupGroups (Id, Name, AddressId, Version, IsNew, Hidden)
					SELECT @markupGroupId,
						Name,
						AddressId,
						0 Version,
						1 isNew,
						0 Hidden
					FROM MarkupGroups
					WHERE Id = @id;

					INSERT INTO tmpMarkupConfigs (Id, Begin, End, AddressId, Markup, MaxMarkup,
						MaxSupplierMarkup, Type, SettingsId, MarkupGroupId, Version)
					SELECT Id,
						Begin,
						End,
						AddressId,
						Markup,
						MaxMarkup,
						MaxSupplierMarkup,
						Type,
						SettingsId,
						@markupGroupId,
						Version
					FROM MarkupConfigs
					WHERE MarkupGroupId = @id;
				", new { id = x, markupGroupId });

				// Each assortment row of the group gets a new GUID Id, and ProductId is replaced
				// by Products.GuidId. Because of the inner join, rows whose product is missing
				// from Products are not copied.
				var maIds = connection.Query<int>("select Id from MarkupAssortment where MarkupGroupId = @id", new { id = x }).ToList();
				maIds.ForEach(xMa => {
					connection.Execute(@"
						INSERT INTO tmpMarkupAssortment (Id, AddressId, MarkupGroupId, ProductId, MnnId, CategoryId, Version, IsNew, Hidden)
						SELECT @guidId,
							ma.AddressId,
							@markupGroupId,
							p.GuidId,
							ma.MnnId,
							ma.CategoryId,
							0 Version,
							1 isNew,
							0 Hidden
						FROM MarkupAssortment ma
						JOIN Products p ON p.Id = ma.ProductId
						WHERE ma.Id = @id;
					",
						new {
						guidId = Guid.NewGuid(),
						markupGroupId,
						id = xMa,
						});
				});
			});

			//для старых прайс-листов группа наценки не указывалась
			connection.Execute(@"INSERT INTO tmpMarkupConfigs (Id, Begin, End, AddressId, Markup, MaxMarkup,
						MaxSupplierMarkup, Type, SettingsId, MarkupGroupId, Version)
					SELECT Id,
						Begin,
						End,
						AddressId,
						Markup,
						MaxMarkup,
						MaxSupplierMarkup,
						Type,
						SettingsId,
						NULL,
						Version
					FROM MarkupConfigs
					WHERE MarkupGroupId IS NULL;"
			);
			// Assortment rows without a group are copied the same way, with a NULL group and a new
			// GUID id.
			var idsNull = connection.Query<int>("select Id from MarkupAssortment where MarkupGroupId is null").ToList();
			idsNull.ForEach(xMa => {
				connection.Execute(@"
						INSERT INTO tmpMarkupAssortment (Id, AddressId, MarkupGroupId, ProductId, MnnId, CategoryId, Version, IsNew, Hidden)
						SELECT @guidId,
							ma.AddressId,
							NULL,
							p.GuidId,
							ma.MnnId,
							ma.CategoryId,
							0 Version,
							1 isNew,
							0 Hidden
						FROM MarkupAssortment ma
						JOIN Products p ON p.Id = ma.ProductId
						WHERE ma.Id = @id;
					",
					new
					{
						guidId = Guid.NewGuid(),
						id = xMa,
					});
			});
			// Runs only after all copies, because the inserts above read from the original tables.
			// Each original is dropped before its tmp table takes the name.
			connection.Execute(@"DROP TABLE MarkupGroups;
				ALTER TABLE tmpMarkupGroups RENAME TO MarkupGroups;
				DROP TABLE MarkupAssortment;
				ALTER TABLE tmpMarkupAssortment RENAME TO MarkupAssortment;
				DROP TABLE MarkupConfigs;
				ALTER TABLE tmpMarkupConfigs RENAME TO MarkupConfigs;");

			// The rebuilt MarkupConfigs has no index on SettingsId, so one is added outside
			// SQLite.
			if(!NHHelper.IsSqlite(connection)) {
				connection.Execute("ALTER TABLE MarkupConfigs ADD INDEX SettingsId (SettingsId);");
			}
		}
	}
}
