/*
 * Configures GoodsReportDocumentDate with its own Russian title and a true flag, whose meaning the
 * base constructor decides.
 */
namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class GoodsReportDocumentDateDetailsDaySales : GoodsReportDocumentDate
    {
        public GoodsReportDocumentDateDetailsDaySales() : base("Товарный отчет по дате документа с детализацией по дням продаж", true)
        {
        }
    }
}
