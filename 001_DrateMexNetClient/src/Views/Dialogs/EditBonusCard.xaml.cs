/*
 * Code-behind for the bonus card dialog, which sets editability from its view model once loaded:
 * without write rights, text boxes turn read-only and check boxes are disabled.
 */
using DrateMex.Net.Client.ViewModels.Dialogs;
using Common.Tools;
using DrateMex.Net.Client.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs
{
    public partial class EditBonusCard
    {
        public EditBonusCard()
        {
            InitializeComponent();

            Loaded += (sender, args) => {
                // Any other DataContext type leaves every control as declared in the markup.
                if (!(DataContext is DrateMex.Net.Client.ViewModels.Dialogs.EditBonusCard card)) {
                    return;
                }
                if (!card.CanWrite) {
                    ToReadonly();
                }
                // Runs after ToReadonly, so the barcode box is editable whenever EditMode is
                // false, even without write rights.
                if (card.EditMode) {
                    Doc_Barcode.IsReadOnly = true;
                }
                else {
                    Doc_Barcode.IsReadOnly = false;
                }
            };
        }

        private void ToReadonly()
        {
            this.Descendants<TextBox>().Each(x => x.IsReadOnly = true);
            this.Descendants<CheckBox>().Each(x => x.IsEnabled = false);
        }
    }
}
