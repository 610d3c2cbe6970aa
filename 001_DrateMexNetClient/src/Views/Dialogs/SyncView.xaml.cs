/*
 * Code-behind that only loads this control's XAML-defined layout. It adds no behavior of its own.
 */
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.Views;
using Caliburn.Micro;
using DrateMex.Net.Client.ViewModels;
using Button = System.Windows.Controls.Button;

namespace DrateMex.Net.Client.Views.Dialogs
{
	public partial class SyncView : UserControl
	{
		public SyncView()
		{
			InitializeComponent();
		}
	}
}
