/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
using System.Windows.Controls;
namespace DrateMex.Net.Client.Views.Inventory {
	public partial class InsuranceCompaniesView : UserControl {
		public InsuranceCompaniesView() : base()
		{
			// Without this call, the markup-defined content and named elements stay unset.
			this.InitializeComponent();
		}
	}
}
