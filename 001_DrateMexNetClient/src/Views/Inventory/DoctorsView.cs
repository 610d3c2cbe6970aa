/*
 * Code-behind for the doctors view; the constructor only calls InitializeComponent, so all layout
 * and bindings come from the XAML.
 */
namespace DrateMex.Net.Client.Views.Inventory
{
    using System.ComponentModel.Composition;
    using Caliburn.Micro;
    using DrateMex.Net.Client.Config.Caliburn;
    using DrateMex.Net.Client.Controls;
    using DrateMex.Net.Client.Models;
    using DrateMex.Net.Client.ViewModels.Inventory;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for DoctorsView.xaml
    /// </summary>
    public partial class DoctorsView : UserControl
    {
        public DoctorsView()
        {
            InitializeComponent();
        }
    }
}
