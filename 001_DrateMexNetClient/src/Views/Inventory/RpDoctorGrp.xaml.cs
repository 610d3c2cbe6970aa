/*
 * Code-behind that only loads the XAML layout; the constructor adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Controls;
using Common.Tools;

namespace DrateMex.Net.Client.Views.Inventory
{
    public partial class RpDoctorGrp : UserControl
    {
        public RpDoctorGrp()
        {
            InitializeComponent();
        }
    }
}
