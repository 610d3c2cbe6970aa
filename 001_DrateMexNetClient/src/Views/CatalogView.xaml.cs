/*
 * Code-behind for the catalog screen; it only loads its markup.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views
{
    public partial class CatalogView : UserControl
    {
        public CatalogView()
        {
            InitializeComponent();
        }
    }
}
