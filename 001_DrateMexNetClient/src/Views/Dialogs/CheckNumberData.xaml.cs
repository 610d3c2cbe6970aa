/*
 * Code-behind for a WPF user control whose constructor only loads its XAML content.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs {
	/// <summary>
	/// CheckNumberData
	/// </summary>
	public partial class CheckNumberData : UserControl
	{
		public CheckNumberData()
		{
			InitializeComponent();
		}
	}
}
