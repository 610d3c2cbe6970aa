/*
 * Result of an address lookup: Found (0, the default) or NotFound.
 */
namespace DrateMex.Net.Client.Models.HonestSign.Json
{
    public enum AddressResolvedResult
    {
        Found,
        NotFound
    }
}
