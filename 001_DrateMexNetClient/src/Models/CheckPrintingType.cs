/*
 * Fiscal register drivers for receipt printing. The explicit values 0, 3 and 4 leave gaps, so a
 * member's list position is not its number.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum CheckPrintingType
    {
        [Description("Не использовать ККМ")]
        None = 0,
        [Description("Штрих-М ККМ")]
        ShtrihKKM = 3,
        [Description("Атол ККМ (v10)")]
        AtolKKMv10 = 4
    }
}
