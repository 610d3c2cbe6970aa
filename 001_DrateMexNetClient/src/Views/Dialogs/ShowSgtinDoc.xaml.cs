/*
 * Builds the dialog's XAML content, then passes its Items and Legend elements to
 * StyleHelper.ApplyStyles.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class ShowSgtinDoc : UserControl
    {
        public ShowSgtinDoc()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which assigns the named Items and Legend fields.
            StyleHelper.ApplyStyles(typeof(BaseDoc), Items, Application.Current.Resources, Legend, null);
        }
    }
}
