/*
 * Data fixes for the client database, ordered 16 to 18: two run SQL on an open connection through
 * Dapper, and the third only builds an update statement from table metadata, or returns null when
 * it doesn't apply.
 */
using System.Data.Common;
using DrateMex.Net.Client.Helpers;
using Common.Tools;
using Dapper;
using NHibernate.Dialect.Schema;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
    public class WaybillFixCostStyles : IDataMigration, IMigration
    {
        public uint ExecuteOrder => 16;

        public void Up(DbConnection connection)
        {
            connection.Execute("update CustomStyles set Background = 'RoyalBlue' where Name = 'IsFixibleCost' and IsBackground = 1");
        }
    }

    public class WaybillAcceptDate : IDataMigration, IMigration
    {
        public uint ExecuteOrder => 17;

        public void Up(DbConnection connection)
        {
            // Only SQLite connections get the AcceptDate backfill; on any other database Up does
            // nothing.
            if (connection.IsSqlite())
            {
                connection.Execute("update Waybills set AcceptDate = DocumentDate where status = 1 and AcceptDate is null");
            }
        }
    }

    public class WaybillIdToGuid
    {
        public uint ExecuteOrder => 18;

        public static string Migrate(ITableMetadata table)
        {
            if (!table.Name.Match("Waybills"))
            {
                return null;
            }

            // Both checks must pass: only a Waybills table whose Id column is still typed int
            // yields the statement that copies Id into DownloadId.
            if (!table.GetColumnMetadata("Id").TypeName.Match("int"))
            {
                return null;
            }

            return "update Waybills set DownloadId = Id";
        }
    }
}
