/*
 * Once the control is loaded, this makes the doctor editor's text boxes read-only when its data
 * context is an EditDiscountCardVm whose CanWrite is false.
 */
using System.Windows.Controls;
using Common.Tools;
using DrateMex.Net.Client.Helpers;
using EditDiscountCardVm = DrateMex.Net.Client.ViewModels.Dialogs.EditDiscountCard;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class EditDoctor : UserControl
	{
		public EditDoctor()
		{
			InitializeComponent();
			Loaded += (sender, args) => {
				// With any other data context type, nothing is locked.
				if (!(DataContext is EditDiscountCardVm model))
					return;
				if (!model.CanWrite)
					ToReadonly();
			};
		}

		private void ToReadonly()
		{
			this.Descendants<TextBox>().Each(x => x.IsReadOnly = true);
		}
	}
}
