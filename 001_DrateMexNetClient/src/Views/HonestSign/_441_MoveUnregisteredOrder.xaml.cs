/*
 * Code-behind whose constructor only loads this view's XAML via InitializeComponent.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.HonestSign
{
	public partial class _441_MoveUnregisteredOrder
	{
		public _441_MoveUnregisteredOrder()
		{
			InitializeComponent();
		}
	}
}
