/*
 * Bit flags describing an order line's outcome. They combine, so for example Ordered | MinimalCost
 * is 1 + 4 = 5.
 */
using System;

namespace DrateMex.Net.Client.Models
{
    [Flags]
    public enum ItemToOrderStatus
    {
        Ordered = 1,
        NotOrdered = 2,
        MinimalCost = 4,
        NotEnoughQuantity = 8,
        OffersExists = 16,
        NotEnoughLimit = 32,
        SplitByLimit = 64
    }
}
