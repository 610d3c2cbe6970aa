/*
 * How ordering of ПКУ drugs is handled, rising in strictness: 0 ignores them, 1 warns, and 2
 * denies the order.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum ModePKU
    {
        [Description("Не реагировать на препараты ПКУ")] Resolve = 0,
        [Description("Предупреждать о заказе препаратов ПКУ")] Warning = 1,
        [Description("Запретить заказ препаратов ПКУ")] Deny = 2
    }
}
