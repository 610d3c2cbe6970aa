/*
 * Price tag layouts with explicit values 0 to 5: standard, small, two small variants with a large
 * price, a user-built Custom layout, and compact. Normal is the default.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum PriceTagType
    {
        [Description("Стандартный размер")]
        Normal = 0,
        [Description("Малый размер")]
        Small = 1,
        [Description("Малый размер с большой ценой")]
        BigCost = 2,
        [Description("Малый размер с большой ценой №2")]
        BigCost2 = 3,
        [Description("Конструктор")]
        Custom = 4,
        [Description("Компактный")]
        Compact = 5
    }
}
