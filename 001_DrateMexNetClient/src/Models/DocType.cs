/*
 * Document kinds numbered from 1, so the default value 0 matches no member.
 */
namespace DrateMex.Net.Client.Models
{
    public enum DocType
    {
        Waybill = 1,
        Reject = 2,
    }
}
