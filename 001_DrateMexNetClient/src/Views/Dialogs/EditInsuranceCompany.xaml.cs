/*
 * Once the control is loaded, this locks the insurance company editor when its view model reports
 * CanWrite as false.
 */
using System.Windows.Controls;
using Common.Tools;
using DrateMex.Net.Client.Helpers;
using EditInsuranceCompanyVm = DrateMex.Net.Client.ViewModels.Dialogs.EditInsuranceCompany;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class EditInsuranceCompany : UserControl
	{
		public EditInsuranceCompany()
		{
			InitializeComponent();
			Loaded += (sender, args) => {
				if (!(DataContext is EditInsuranceCompanyVm model))
					return;
				if (!model.CanWrite)
					ToReadonly();
			};
		}

		private void ToReadonly()
		{
			// Text boxes stay enabled but read-only, while check boxes and radio buttons, which
			// have no read-only mode, are disabled instead.
			this.Descendants<TextBox>().Each(x => x.IsReadOnly = true);
			this.Descendants<CheckBox>().Each(x => x.IsEnabled = false);
			this.Descendants<RadioButton>().Each(x => x.IsEnabled = false);
		}
	}
}
