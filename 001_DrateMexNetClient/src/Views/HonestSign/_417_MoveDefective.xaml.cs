/*
 * Code-behind whose constructor just loads the view's XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace DrateMex.Net.Client.Views.HonestSign
{
	public partial class _417_MoveDefective
	{
		public _417_MoveDefective()
		{
			InitializeComponent();
		}
	}
}
