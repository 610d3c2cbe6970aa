/*
 * Outcome codes of an update step. OK is 0 and therefore the value of an unset field.
 */
namespace DrateMex.Net.Client.Models.Commands
{
    public enum UpdateResult
    {
        OK,
        SilentOk,
        NotReload,
        UpdatePending
    }
}
