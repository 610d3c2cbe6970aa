/*
 * The choice after a failed command: give up (Fail, 0, the default) or retry.
 */
namespace DrateMex.Net.Client.Models.Commands
{
    public enum ErrorResolution
    {
        Fail,
        TryAgain,
    }
}
