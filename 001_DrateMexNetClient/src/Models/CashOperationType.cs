/*
 * Kinds of cash operation, each with a Russian label: withdrawal (0, the default) and deposit (1).
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum CashOperationType
    {
        [Description("Изъятие")]
        Withdrawal,
        
        [Description("Внесение")]
        Deposite
    }
}
