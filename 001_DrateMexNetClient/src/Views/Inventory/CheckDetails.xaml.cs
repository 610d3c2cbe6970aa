/*
 * Applies the style rules for CheckLine to the Lines grid and its Legend, using the
 * application-wide resources.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class CheckDetails
    {
        public CheckDetails()
        {
            InitializeComponent();

            StyleHelper.ApplyStyles(typeof(Models.Inventory.CheckLine), Lines, Application.Current.Resources, Legend, null);
        }
    }
}
