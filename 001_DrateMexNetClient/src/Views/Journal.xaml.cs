/*
 * Code-behind for the journal screen; it only loads its markup.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views
{
    public partial class Journal : UserControl
    {
        public Journal()
        {
            InitializeComponent();
        }
    }
}
