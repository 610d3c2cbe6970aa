/*
 * Three outcomes of a buying-matrix check. Allow is 0, so it is the default value.
 */
namespace DrateMex.Net.Client.Models
{
    public enum BuyingMatrixStatus
    {
        Allow,
        Denied,
        Warning
    }
}
