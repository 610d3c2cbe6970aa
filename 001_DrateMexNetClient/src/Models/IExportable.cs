/*
 * Exposes an observable flag for whether export is available, and an export action returned as a
 * Caliburn.Micro IResult.
 */
using DrateMex.Net.Client.Helpers;
using Caliburn.Micro;

namespace DrateMex.Net.Client.Models
{
    public interface IExportable
    {
        NotifyValue<bool> CanExport { get; }
        IResult Export();
    }
}
