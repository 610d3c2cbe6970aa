/*
 * Code-behind for a WPF user control; the constructor only builds the content its XAML declares.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Dialogs {
	/// <summary>
	/// DiscountOfReleaseOfConcessional
	/// </summary>
	public partial class DiscountOfReleaseOfConcessional : UserControl
	{
		public DiscountOfReleaseOfConcessional()
		{
			InitializeComponent();
		}
	}
}
