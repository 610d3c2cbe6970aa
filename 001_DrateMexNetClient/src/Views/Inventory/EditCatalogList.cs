/*
 * Code-behind for the catalog list editor; the constructor only calls InitializeComponent, so all
 * layout and bindings come from the XAML.
 */
namespace DrateMex.Net.Client.Views.Inventory
{
    using Caliburn.Micro;
    using DrateMex.Net.Client.Models;
    using DrateMex.Net.Client.ViewModels.Inventory;
    using System.ComponentModel.Composition;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for EditCatalogList.xaml
    /// </summary>
    public partial class EditCatalogList : UserControl
    {
        public EditCatalogList()
        {
            InitializeComponent();
        }
    }
}
