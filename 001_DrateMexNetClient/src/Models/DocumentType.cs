/*
 * Document categories with labels: generic documents (0, the default), waybills and rejects,
 * numbered by declaration order.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum DocumentType
    {
        [Description("Документ")]
        Docs,
        [Description("Накладная")]
        Waybills,
        [Description("Отказ")]
        Rejects
    }
}
