/*
 * Recipe data form that caps its date control at the moment of opening and passes Enter and Escape
 * keys to the view model.
 */
using System;
using System.Windows.Input;
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;

namespace DrateMex.Net.Client.Views.Inventory.Cashbox
{
    public partial class RecipeData
    {
        public RecipeData()
        {
            InitializeComponent();
            // Set once here, so the cap stays at construction time however long the form stays
            // open.
            Date.DisplayDateEnd = DateTime.Now;
            KeyDown += (sender, args) => {
                    // Enter calls OK and Escape calls NotFill, and both need DataContext set
                    // because Model is otherwise null.
                    if (args.Key == Key.Enter)
                        Model.OK();
                    if (args.Key == Key.Escape)
                        Model.NotFill();
                };
        }

        public DrateMex.Net.Client.ViewModels.Inventory.Cashbox.RecipeData Model => DataContext as DrateMex.Net.Client.ViewModels.Inventory.Cashbox.RecipeData;
    }
}
