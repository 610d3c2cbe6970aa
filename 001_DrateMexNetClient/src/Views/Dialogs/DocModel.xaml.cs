/*
 * Code-behind for a user control whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class DocModel : UserControl
    {
        public DocModel()
        {
            InitializeComponent();
        }
    }
}
