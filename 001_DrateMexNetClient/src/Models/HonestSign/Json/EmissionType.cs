/*
 * Production origin, numbered 1 to 3: own, contract or foreign. The default value 0 matches no
 * member, so an unset field is not a valid origin.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
    public enum EmissionType
    {
        [Description("Cобственное производство")]
        OwnProduction = 1,
        [Description("Контрактное производство")]
        ContractProduction = 2,
        [Description("Иностранное производство")]
        ForeignProducttion = 3
    }
}
