/*
 * Document direction with Russian labels: incoming (0, the default) or sent.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
    public enum DocumentType
    {
        [Description("Входящие")]
        Income,
        [Description("Отправленные")]
        Outcome
    }
}
