/*
 * Proxy choice: system settings (0, the default), no proxy, or the user's own settings.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum ProxyType
    {
        [Description("Использовать настройки системы")] 
        System,
        [Description("Не использовать")] 
        None,
        [Description("Использовать собственные настройки")] 
        User
    }
}
