/*
 * Permission keys for document kinds, reference books, reports, stock views and settings, numbered
 * from 0 in declaration order. Inserting a member renumbers every later one.
 */
namespace DrateMex.Net.Client.Models
{
    public enum PermissionItem
    {
        WaybillDoc,
        InventoryDoc,
        ReassessmentDoc,
        WriteoffDoc,
        ReturnToSupplier,
        DisplacementDoc,
        UnpackingDoc,
        ShippingDoc,
        QuarantineDoc,
        InventoryDoc2,
        ReferenceBook,
        Report,
        ShowInventory,
        ShowStockAssortment,
        StockShelfWrite,
        StockReject,
        Settings,
    }
}
