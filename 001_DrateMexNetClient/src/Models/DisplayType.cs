/*
 * Customer display driver choice: none (0, the default) or the Atol driver (1).
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum DisplayType
    {
        [Description("Не использовать")]
        None = 0,
        [Description("Драйвер Атол")]
        Atol = 1
    }
}
