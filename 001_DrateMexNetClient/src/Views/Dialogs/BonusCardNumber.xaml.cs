/*
 * Loads the XAML, then focuses Number once the view is loaded.
 */
namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class BonusCardNumber
	{
		public BonusCardNumber()
		{
			InitializeComponent();
			Loaded += (sender, args) => Number.Focus();
		}
	}
}
