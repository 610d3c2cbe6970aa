/*
 * Holds one settable client identifier string for configuration.
 */
using Caliburn.Micro;

namespace DrateMex.Net.Client.Models.Inventory
{
    public class AsnaApiConfig
    {
        public string AsnaClientId { get; set; }
    }
}
