/*
 * Tax regimes numbered 1 to 4, labelled with Russian abbreviations. The default value 0 is not a
 * member.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum KKMTaxation
    {
        [Description("ОСН")]
        OPS = 1,
        [Description("УСН доход")]
        USNIncome = 2,
        [Description("УСН доход-расход")]
        USNIncomeOutgo = 3,
        [Description("ПСН")]
        PSN = 4
    }
}
