/*
 * Holds state for part of the WaybillDetails2 screen class: a Guid id and two PriceTag values.
 */
using System;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.ViewModels
{
    public partial class WaybillDetails2 : SlimScreen, IPrintable, IBarcodeAware
    {
        private Guid id;
        private PriceTag priceTag;
        private PriceTag rackingMap;
    }
}
