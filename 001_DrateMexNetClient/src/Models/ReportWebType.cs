/*
 * Bit flags selecting reports, each a distinct power of two from 1 to 2048 with a Russian label.
 * Any set of the twelve reports fits in one int.
 */
using System;
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    /// <summary>
    /// Combine flags with a bitwise OR and test them with a mask. For example, MainSale |
    /// DoctorsReport is 8 + 128 = 136, and (136 &amp; 8) != 0 shows that MainSale is included.
    /// </summary>
    [Flags]
    public enum ReportWebType
    {
        [Description("Отчет по сотрудникам")]
        CashiersReport = 1,
        [Description("Товарный отчет по дате документа")]
        GoodsReportDocumentDate = 2,
        [Description("Товарный отчет по дате документа с детализацией по дням продаж")]
        GoodsReportDocumentDateDetailsDaySales = 4,
        [Description("Основные продажные показатели")]
        MainSale = 8,
        [Description("Отчет по наценке")]
        MarkupReport = 16,
        [Description("Отчет по бонусным картам")]
        BonusCardReport = 32,
        [Description("Отчет по товарообороту")]
        ChecksStatReport = 64,
        [Description("Отчет по врачам")]
        DoctorsReport = 128,
        [Description("Фасовочный журнал")]
        UnpackJournalReport = 256,
        [Description("Отчет по срокам годности")]
        ShelfFifeReport = 512,
        [Description("Отчет по товарам без движения")]
        UnsoldGoodsReport = 1024,
        [Description("Журнал учета ПКУ")]
        PKUJournalReport = 2048
    }
}
