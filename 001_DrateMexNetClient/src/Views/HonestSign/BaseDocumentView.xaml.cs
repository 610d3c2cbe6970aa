/*
 * Code-behind whose constructor only loads the view's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.HonestSign
{
	public partial class BaseDocumentView
	{
		public BaseDocumentView()
		{
			InitializeComponent();
		}
	}
}
