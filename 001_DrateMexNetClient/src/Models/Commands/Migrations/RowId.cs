/*
 * Adds an auto-incrementing, unique RowId column to StockActions and StockLogs on non-SQLite
 * databases, reading the schema metadata first so that nothing changes once the column exists.
 */
using System.Data.Common;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Dapper;
using NHibernate.Dialect;
using NHibernate.Tool.hbm2ddl;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
    public class RowId : ISchemaMigration
    {
        public uint ExecuteOrder => 10;

        public void Up(DbConnection connection)
        {
            if (connection.IsSqlite())
                return;
            var meta = new DatabaseMetadata(connection, Dialect.GetDialect(AppBootstrapper.NHibernate.Configuration.Properties));
            var table = meta.GetTableMetadata("StockActions", null, null, false);
            // Only StockActions is checked, and its RowId alone decides whether both ALTER
            // statements run.
            if (table.GetColumnMetadata("RowId") != null)
                return;

            // The unique key is needed because MySQL requires an AUTO_INCREMENT column to be
            // indexed.
            connection.Execute(
                @"
alter table StockActions
add column RowId int unsigned not null AUTO_INCREMENT,
add unique (RowId);

alter table StockLogs
add column RowId int unsigned not null AUTO_INCREMENT,
add unique (RowId);");
        }
    }
}
