/*
 * Branch states, each with a Russian label: not in effect (0, the default), in effect, and
 * activity suspended.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
    public enum BranchStatus
    {
        [Description("Не действует")]
        NotWork,
        [Description("Действует")]
        Work,
        [Description("Деятельность приостановлена")]
        Suspend
    }
}
