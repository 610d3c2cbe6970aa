/*
 * Error kinds for requests: Unknown (0, the default) and NotFound.
 */
using DrateMex.Net.Client.Models.HonestSign.Json;
using DrateMex.Net.Client.Models.HonestSign.Xml;

namespace DrateMex.Net.Client.Models.HonestSign
{
    public enum HsErrorCode
    {
        Unknown,
        NotFound
    }
}
