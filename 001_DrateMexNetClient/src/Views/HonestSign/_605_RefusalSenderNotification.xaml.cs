/*
 * Code-behind whose constructor only loads this view's XAML via InitializeComponent.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.HonestSign
{
	public partial class _605_RefusalSenderNotification
	{
		public _605_RefusalSenderNotification()
		{
			InitializeComponent();
		}
	}
}
