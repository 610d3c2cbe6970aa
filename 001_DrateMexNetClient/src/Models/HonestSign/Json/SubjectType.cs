/*
 * Kinds of registered party, with the explicit values 1, 2, 3 and 8: resident, a foreign holder's
 * representative office, foreign holder, and foreign counterparty. The values 0 and 4 to 7 match
 * no member.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.HonestSign.Json
{
    public enum SubjectType
    {
        [Description("Резидент РФ")]
        Resident = 1,
        [Description("Представительство иностранного держателя регистрационного удостоверения")]
        ForeignAgent = 2,
        [Description("Иностранный держатель регистрационного удостоверения")]
        ForeignHolder = 3,
        [Description("Иностранный контрагент")]
        ForeignSubject = 8
    }
}
