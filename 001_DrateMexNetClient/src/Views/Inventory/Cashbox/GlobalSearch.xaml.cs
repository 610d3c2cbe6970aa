/*
 * Global search view that loads its XAML and exposes its DataContext as the typed view model.
 */
using DrateMex.Net.Client.ViewModels.Inventory.Cashbox;

namespace DrateMex.Net.Client.Views.Inventory.Cashbox
{
    public partial class GlobalSearch
    {
        public GlobalSearch()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null unless DataContext is that view model.
        /// </summary>
        public DrateMex.Net.Client.ViewModels.Inventory.Cashbox.GlobalSearch Model => DataContext as DrateMex.Net.Client.ViewModels.Inventory.Cashbox.GlobalSearch;
    }
}
