/*
 * Renames the addresses table's Enabled column to Available on MySQL, checking for the old column
 * first so that a run after the rename changes nothing.
 */
using System.Data.Common;
using System.Linq;
using Dapper;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
    public class RenameAddressEnabled : ISchemaMigration
    {
        public uint ExecuteOrder => 56;

        private bool IsColumnExists(DbConnection connection, string tableName, string columnName)
        {
            var results = connection.Query($"SHOW COLUMNS FROM {tableName} LIKE '{columnName}'").ToList();
            // True when SHOW COLUMNS returns at least one row, meaning a column matches the LIKE
            // pattern.
            return results.Any();
        }

        public void Up(DbConnection connection)
        {
            // The column query and CHANGE COLUMN are MySQL syntax; an embedded SQLite database is skipped.
            if (NHHelper.IsSqlite(connection))
            {
                return;
            }

            if (IsColumnExists(connection, "addresses", "Enabled"))
            {
                connection.Execute("ALTER TABLE addresses CHANGE COLUMN Enabled Available TINYINT(1) NOT NULL DEFAULT 0;");
            }
        }
    }
}
