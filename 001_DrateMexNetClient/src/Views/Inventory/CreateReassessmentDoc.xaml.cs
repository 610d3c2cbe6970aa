/*
 * Code-behind for the reassessment document view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class CreateReassessmentDoc : UserControl
	{
		public CreateReassessmentDoc()
		{
			InitializeComponent();
		}
	}
}
