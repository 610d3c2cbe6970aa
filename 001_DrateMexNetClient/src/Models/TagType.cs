/*
 * Kind of printed tag: price tag (0, the default) or shelf card (1).
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum TagType
    {
        [Description("Ценник")]
        PriceTag = 0,
        [Description("Стелажная карта")]
        RackingMap = 1
    }
}
