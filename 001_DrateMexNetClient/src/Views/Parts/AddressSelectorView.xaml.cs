/*
 * Code-behind for the address selector control; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;
using Caliburn.Micro;

namespace DrateMex.Net.Client.Views.Parts
{
    public partial class AddressSelectorView : UserControl
    {
        public AddressSelectorView()
        {
            InitializeComponent();
        }
    }
}
