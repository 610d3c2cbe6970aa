/*
 * Shows shipping documents in a grid whose rows and legend get the ShippingDoc styles from the
 * application resources as soon as the XAML is loaded.
 */
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class ShippingDocs : UserControl
    {
        public ShippingDocs()
        {
            InitializeComponent();
            ApplyStyles();
        }

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(ShippingDoc), Items, System.Windows.Application.Current.Resources,
                Legend);
        }
    }
}
