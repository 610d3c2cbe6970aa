/*
 * Code-behind whose constructor just loads the view's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.HonestSign
{
	public partial class _607_AcceptNotification
	{
		public _607_AcceptNotification()
		{
			InitializeComponent();
		}
	}
}
