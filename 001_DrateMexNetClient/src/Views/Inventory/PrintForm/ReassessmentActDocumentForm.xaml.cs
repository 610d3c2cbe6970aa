/*
 * Code-behind for the reassessment act print form, which only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels.Inventory;
using Caliburn.Micro;

namespace DrateMex.Net.Client.Views.Inventory.PrintForm
{
    /// <summary>
    /// Логика взаимодействия для ReassessmentActDocumentForm.xaml
    /// </summary>
    public partial class ReassessmentActDocumentForm
    {
        public ReassessmentActDocumentForm()
        {
            // Builds the elements declared in the XAML, and nothing else is set up here.
            InitializeComponent();
        }
    }
}
