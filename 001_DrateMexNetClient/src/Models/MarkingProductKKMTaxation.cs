/*
 * Matches the first three KKMTaxation members by name and number but has no PSN, so a cast between
 * the two enums keeps the meaning of 1 to 3.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum MarkingProductKKMTaxation
    {
        [Description("ОСН")]
        OPS = 1,
        [Description("УСН доход")]
        USNIncome = 2,
        [Description("УСН доход-расход")]
        USNIncomeOutgo = 3,
    }
}
