/*
 * Code-behind for the company dialog: once it is loaded, it checks the view model's CanWrite flag
 * and, if writing is not allowed, makes text boxes read-only and disables check boxes and radio
 * buttons.
 */
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.Tools;
using DrateMex.Net.Client.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class EditCompany
    {
        public EditCompany()
        {
            InitializeComponent();

            // Deferred to Loaded so the DataContext assigned by the caller is in place when
            // checked.
            Loaded += (sender, args) => {
                if (!(DataContext is DrateMex.Net.Client.ViewModels.Dialogs.EditCompany company)) {
                    return;
                }
                if (!company.CanWrite) {
                    ToReadonly();
                }
            };
        }

        private void ToReadonly()
        {
            this.Descendants<TextBox>().Each(x => x.IsReadOnly = true);
            this.Descendants<CheckBox>().Each(x => x.IsEnabled = false);
            // Radio buttons are also locked here, unlike in the bonus card dialog.
            this.Descendants<RadioButton>().Each(x => x.IsEnabled = false);
        }
    }
}
