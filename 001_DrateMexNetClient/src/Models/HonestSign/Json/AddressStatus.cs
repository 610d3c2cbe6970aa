/*
 * Address states with Russian labels: not in effect (0, the default), in effect, or being
 * suspended.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
    public enum AddressStatus
    {
        [Description("Не действует")]
        NotWork,
        [Description("Действует")]
        Work,
        [Description("В процессе приостановления")]
        Suspend
    }
}
