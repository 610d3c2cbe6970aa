/*
 * Dialog view model that lets the user pick one gift card from a supplied list and reports whether
 * the choice was confirmed.
 */
using System.Collections.Generic;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	public class GiftCardType : SlimScreen, ICancelable
    {
        public GiftCardType()
        {
            DisplayName = "Выберите подарочный сертификат/карту";
        }       

        public GiftCardType(List<GiftCard> cards): this()
        {
            Cards.Value = cards;
            // Preselects the first card; a null or empty list leaves the selection null.
            CurrentCard.Value = cards?.Count > 0? cards[0] : null;  
            // Starts as cancelled, so closing the dialog by any path other than OK reads as a
            // cancel.
            WasCancelled = true;
        } 
        
        public NotifyValue<List<GiftCard>> Cards { get; set; }

        public NotifyValue<GiftCard> CurrentCard { get; set; }

        public bool WasCancelled { get; private set; }

        public void OK()
        {
            WasCancelled = false;
            TryClose();
        }
    }
}
