/*
 * Bank payment terminals a user can pick, each with a Russian label. The explicit numbers skip 2
 * and 3, so a member's position is not its value.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum BankTerminalType
    {
        [Description("Не использовать")] None,
        [Description("Сбербанк")] Sber = 1,
        [Description("Газпромбанк")] Gazprombank = 4,
        [Description("Зенит")] Zenit = 5,
        [Description("ВТБ")] Vtb = 6
    }
}
