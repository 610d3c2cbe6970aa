/*
 * Once the control is loaded, this makes the discount card editor's inputs read-only when its view
 * model disallows writing, and it locks the barcode field in edit mode.
 */
using System.Windows.Controls;
using Common.Tools;
using DrateMex.Net.Client.Helpers;
using EditDiscountCardVm = DrateMex.Net.Client.ViewModels.Dialogs.EditDiscountCard;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class EditDiscountCard : UserControl
	{
		public EditDiscountCard()
		{
			InitializeComponent();
			Loaded += (sender, args) => {
				// Any other data context leaves every control as declared.
				if (!(DataContext is EditDiscountCardVm model))
					return;
				if (!model.CanWrite)
					ToReadonly();
				if (model.EditMode)
					Doc_Barcode.IsReadOnly = true;
				else
					Doc_Barcode.IsReadOnly = false;
			};
		}

		private void ToReadonly()
		{
			this.Descendants<TextBox>().Each(x => x.IsReadOnly = true);
			this.Descendants<CheckBox>().Each(x => x.IsEnabled = false);
		}
	}
}
