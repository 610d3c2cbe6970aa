/*
 * Code-behind for a view where a catalog is chosen and a value entered. The catalog drop-down
 * opens when it gains focus, and also when its catalog list updates while the user is in it. Focus
 * moves to the catalog box each time the view is shown, and Enter in the value box confirms.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DrateMex.Net.Client.ViewModels.Inventory;

namespace DrateMex.Net.Client.Views.Inventory
{
	public partial class AddStorageShelf : UserControl
	{
		public AddStorageShelf()
		{
			InitializeComponent();

			// Each new data context subscribes to its Catalogs stream, so arriving catalog data
			// pops the list open only while keyboard focus is inside the combo box.
			DataContextChanged += (sender, args) => {
				Model.Catalogs.Subscribe(x => {
						if (Catalogs.IsKeyboardFocusWithin)
							Catalogs.IsDropDownOpen = true;
					});
			};

			IsVisibleChanged += AddStorageShelf_IsVisibleChanged;

			Catalogs.GotFocus += ComboBox_GotFocus;
			Value.GotFocus += TextBox_GotFocus;
			Value.KeyDown += (sender, args) => {
				if (args.Key == System.Windows.Input.Key.Enter)
				{
					Model.OK();
				}
			};
		}

		public ViewModels.Inventory.AddStorageShelf Model => DataContext as ViewModels.Inventory.AddStorageShelf;

		void ComboBox_GotFocus(object sender, RoutedEventArgs e)
		{
			(sender as ComboBox).IsDropDownOpen = true;
		}

		private void TextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			var txt = sender as TextBox;
			// Selecting the whole text on focus lets typing replace the old value.
			txt.SelectionStart = 0;
			txt.SelectionLength = txt.Text.Length;
		}

		private void AddStorageShelf_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (!(bool)e.NewValue)
				return;

			// Focus is queued at ContextIdle priority so it runs after pending layout and render
			// work.
			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
				new Action(() => {
					Catalogs.Focus();
				}));
		}

	}
}
