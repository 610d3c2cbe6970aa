/*
 * Waybill states with explicit values, per the labels: not posted (0, the default), posted (1) and
 * changed (2).
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum WaybillStatus
    {
        [Description("Не проведен")]
        Opened = 0,
        [Description("Проведен")]
        Closed = 1,
        [Description("Изменен")]
        Priced = 2
    }
}
