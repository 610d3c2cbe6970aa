/*
 * VAT mode. Envd (0, the default) is labelled without VAT, and Nds (1) is labelled with VAT.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum Taxation
    {
        [Description("без НДС - УСН, Патент и прочее")]
        Envd = 0,
        [Description("НДС - ОСН (Общая)")]
        Nds = 1
    }
}
