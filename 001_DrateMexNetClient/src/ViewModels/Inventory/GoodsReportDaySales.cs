/*
 * Gives GoodsReport a fixed title and a true flag through its base constructor.
 */
namespace DrateMex.Net.Client.ViewModels.Inventory
{
    public class GoodsReportDaySales : GoodsReport
    {
        public GoodsReportDaySales() : base("Товарный отчет с детализацией по дням продаж", true)
        {
        }
    }
}
