/*
 * Code-behind for the defect series editing dialog, which only loads its markup on construction.
 */
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.ViewModels.Dialogs;
using System.Windows;
using System.Windows.Controls;
using Common.Tools;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class EditDefectSeries
    {
        public EditDefectSeries()
        {
            InitializeComponent();
        }
    }
}
