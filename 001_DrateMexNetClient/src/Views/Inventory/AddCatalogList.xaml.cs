/*
 * Code-behind for the catalog-list dialog, which only builds the controls declared in its XAML;
 * any behaviour comes from bindings to its data context.
 */
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Interaction logic for AddCatalogList.xaml
    /// </summary>
    public partial class AddCatalogList
    {
        public AddCatalogList()
        {
            InitializeComponent();
        }
    }
}
