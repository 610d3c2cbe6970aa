/*
 * Code-behind for a WPF user control whose constructor only loads its XAML content.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs {
	/// <summary>
	/// CreateWaybill
	/// </summary>
	public partial class CreateWaybill : UserControl
	{
		public CreateWaybill()
		{
			InitializeComponent();
		}
	}
}
