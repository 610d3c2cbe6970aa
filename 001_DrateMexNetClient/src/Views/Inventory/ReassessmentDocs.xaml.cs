/*
 * Code-behind for a document grid: the constructor loads the XAML, styles the Items grid and
 * Legend by the ReassessmentDoc row type, then wires the grid's Delete command.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
    /// <summary>
    /// Логика взаимодействия для ReassessmentDocs.xaml
    /// </summary>
    public partial class ReassessmentDocs : UserControl
    {
        public ReassessmentDocs()
        {
            InitializeComponent();
            ApplyStyles();
            // CanInvokeViewModel decides whether Delete is enabled on Items, and DoInvokeViewModel
            // runs when it fires.
            Items.CommandBindings.Add(new(DataGrid.DeleteCommand, Commands.DoInvokeViewModel,
                Commands.CanInvokeViewModel));
        }

        public void ApplyStyles()
        {
            StyleHelper.ApplyStyles(typeof(ReassessmentDoc), Items, Application.Current.Resources, Legend);
        }
    }
}
