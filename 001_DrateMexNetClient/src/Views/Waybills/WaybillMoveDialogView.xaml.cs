/*
 * Code-behind for the waybill move dialog that only initializes its XAML.
 */
using System.Windows;

namespace DrateMex.Net.Client.Views.Waybills
{
	public partial class WaybillMoveDialogView
	{
		public WaybillMoveDialogView()
		{
			InitializeComponent();
		}
	}
}
