/*
 * Shelf card layouts with explicit values 0 to 3: standard, large, a second standard variant, and
 * a user-built Custom layout.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum RackingMapSize
    {
        [Description("Стандартный размер")]
        Normal = 0,
        [Description("Большой размер")]
        Big = 1,
        [Description("Стеллажная карта №2")]
        Normal2 = 2,
        [Description("Конструктор")]
        Custom = 3
    }
}
