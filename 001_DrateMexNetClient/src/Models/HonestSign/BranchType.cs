/*
 * Kind of registered location, per the labels: place of activity (0, the default) or place of
 * custodial storage.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models.HonestSign
{
    public enum BranchType
    {
        [Description("Место деятельности")]
        Workplace,
        [Description("Место ответственного хранения")]
        Warehouse
    }
}
