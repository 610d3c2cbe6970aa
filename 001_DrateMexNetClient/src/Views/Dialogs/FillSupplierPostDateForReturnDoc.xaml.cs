/*
 * Only builds the XAML-defined layout through InitializeComponent; the code-behind adds no
 * behavior of its own.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels.Dialogs;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class FillSupplierPostDateForReturnDoc
    {
        public FillSupplierPostDateForReturnDoc()
        {
            InitializeComponent();
        }
    }
}
