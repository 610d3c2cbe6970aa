/*
 * Code-behind whose constructor only loads this view's XAML via InitializeComponent.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.HonestSign
{
	public partial class _416_RecipientReceived
	{
		public _416_RecipientReceived()
		{
			InitializeComponent();
		}
	}
}
