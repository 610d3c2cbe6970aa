/*
 * Local sale state. None has an empty label, so nothing is shown for it, while Sold is labelled.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.HonestSign
{
    public enum SgtinState
    {
        [Description("")]
        None,
        [Description("Продан")]
        Sold
    }
}
