/*
 * Acceptance scheme with Russian labels: reverse (0, the default) or forward.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.HonestSign
{
    public enum AcceptType
    {
        [Description("Обратный")]
        Reverse,
        [Description("Прямой")]
        Forward
    }
}
