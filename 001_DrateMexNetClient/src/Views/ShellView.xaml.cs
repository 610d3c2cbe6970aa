using System.Windows;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.ViewModels;

namespace DrateMex.Net.Client.Views
{
	public partial class ShellView : Window
	{
		private Palette palette;

		public ShellView()
		{
			InitializeComponent();
			// The command palette offers the leaves of the menu and the commands of the screen on top.
			DataContextChanged += (s, a) => {
				if (DataContext is ShellViewModel shell && palette == null)
					palette = new Palette(ShellMenu, shell, PaletteTerm);
			};
		}
	}
}
