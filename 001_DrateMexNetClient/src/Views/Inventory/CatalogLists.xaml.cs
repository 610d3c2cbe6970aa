/*
 * Code-behind for the catalog lists view; it only loads the XAML-defined layout and adds no logic
 * of its own.
 */
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class CatalogLists
    {
        public CatalogLists()
        {
            InitializeComponent();
        }
    }
}
