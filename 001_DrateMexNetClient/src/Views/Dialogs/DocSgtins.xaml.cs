/*
 * Code-behind for a dialog view; its constructor only loads the XAML markup and adds no further
 * behavior.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.Tools;
using Gma.DataStructures.StringSearch;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class DocSgtins
    {
        public DocSgtins()
        {
            // Named elements declared in the XAML are assigned by this call.
            InitializeComponent();
        }
    }
}
