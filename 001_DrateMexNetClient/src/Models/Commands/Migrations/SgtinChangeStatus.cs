/*
 * Runs three statements as one batch: it reclassifies unrequested sgtin_items, moves confirmed
 * item counts on stocks from Quantity into wait_confirm_sgtin_quantity, and logs each moved count
 * to stocklogs.
 */
using System.Data.Common;
using Dapper;

namespace DrateMex.Net.Client.Models.Commands.Migrations
{
	public class SgtinChangeStatus : IDataMigration
	{
		public uint ExecuteOrder => 48;

		public void Up(DbConnection connection)
		{
			// Rows of type_doc 1 or 6 with status 0 and no request_id become status -1 with Is_new
			// 1. Each later statement repeats one correlated count of confirmed, unrequested
			// type_doc 1 items per WaybillLineGuidId. With 3 matches, wait_confirm_sgtin_quantity
			// gains 3, Quantity loses 3, and 3 is logged; a zero count writes no log row.
			connection.Execute(@"
UPDATE sgtin_items
  SET status = -1,
      Is_new = 1
  WHERE type_doc IN (1, 6)
  AND status = 0 AND request_id is NULL;

UPDATE stocks
SET wait_confirm_sgtin_quantity = wait_confirm_sgtin_quantity + (SELECT COUNT(*) FROM sgtin_items si WHERE si.type_doc = 1 AND si.request_id IS null AND stocks.WaybillLineGuidId =  si.doc_line_id AND si.confirmed = 1),
  Quantity = Quantity - (SELECT COUNT(*) FROM sgtin_items si WHERE si.type_doc = 1 AND si.request_id IS null AND stocks.WaybillLineGuidId =  si.doc_line_id AND si.confirmed = 1)
 WHERE Status = 0
  AND Gtin IS NOT NULL;

INSERT INTO stocklogs (Id, StockId, Property, Value)
  SELECT stocks.Id, stocks.Id, 'WaitConfirmSgtinQuantity', (SELECT COUNT(*) FROM sgtin_items si WHERE si.type_doc = 1 AND si.request_id IS null AND stocks.WaybillLineGuidId =  si.doc_line_id AND si.confirmed = 1)
    FROM stocks
 WHERE Status = 0
  AND Gtin IS NOT NULL
  AND (SELECT COUNT(*) FROM sgtin_items si WHERE si.type_doc = 1 AND si.request_id IS null AND stocks.WaybillLineGuidId =  si.doc_line_id AND si.confirmed = 1) <> 0;
");
		}
	}
}
