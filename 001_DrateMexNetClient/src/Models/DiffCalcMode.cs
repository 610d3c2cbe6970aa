/*
 * The base a price difference is measured from: the previous offer (0, the default), the minimum
 * price, or the minimum price among main suppliers.
 */
using System.ComponentModel;

namespace DrateMex.Net.Client.Models
{
    public enum DiffCalcMode
    {
        [Description("От предыдущего предложения")] PrevOffer,
        [Description("От минимальной цены")] MinCost,
        [Description("От минимальной цены в основных поставщиках")] MinBaseCost
    }
}
