/*
 * Data migration, run at order 19, that recomputes LinesCount for waybills with DocType 1.
 */
using System.Data.Common;
using Dapper;

namespace DrateMex.Net.Client.Models.Migrations {
    public class WaybillLinesCount : IDataMigration
    {
        public uint ExecuteOrder => 19;

        public void Up(DbConnection connection)
        {
            // A correlated subquery counts each waybill's lines; waybills without lines get 0, and
            // other doc types stay untouched.
            connection.Execute(@"
update Waybills
set LinesCount = (select count(*) from WaybillLines where WaybillId = Waybills.Id)
where DocType = 1");
        }
    }
}
