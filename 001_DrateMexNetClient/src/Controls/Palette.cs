/*
 * Provides a keyboard-driven command palette attached to a search text box. When the box gains
 * focus, a popup under it lists the visible leaves of the main menu and the commands of the active
 * SlimScreen as flat named entries. Typing narrows the list, Up and Down move the selection, and
 * Enter or a click runs the entry and clears the box. The entry list is rebuilt on each Open, so
 * filtering works on the snapshot taken when the popup last opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Config.NHibernate;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Parts;
using Caliburn.Micro;
using Key = System.Windows.Input.Key;

namespace DrateMex.Net.Client.Controls
{
	public class Palette
	{
		private ShellViewModel shell;
		private Menu menu;
		private ListBox listbox = new ListBox();
		/// <summary>
		/// Last snapshot built by BuildItem; TextChanged filters this list and restores it when the
		/// box is emptied.
		/// </summary>
		private List<PaletteItem> items = new List<PaletteItem>();
		private TextBox term;
		private Popup popup;

		public Palette(Menu menu, ShellViewModel shell, TextBox term)
		{
			this.shell = shell;
			this.menu = menu;
			this.term = term;
			term.TextChanged += TextChanged;
			term.PreviewKeyDown += PreviewKeyDown;

			// Handled in preview so the entry runs on mouse-down; ContainerFromElement maps the
			// clicked visual back to its ListBoxItem, and a click on empty list space finds no
			// container and does nothing.
			listbox.PreviewMouseLeftButtonDown += (s, a) => {
				var container = listbox.ContainerFromElement((DependencyObject) a.OriginalSource); 
				if (container is ListBoxItem item)
					Enter((PaletteItem) item.DataContext);
			};

			popup = new Popup {
				Placement = PlacementMode.Bottom,
				PopupAnimation = PopupAnimation.Scroll,
			};

			var grid = new Grid();
			listbox.Height = 500;
			listbox.MinWidth = 300;
			grid.Cell(0, 0, listbox);

			// Focus goes back into the text box when the popup opens, so typing keeps filtering.
			popup.Opened += (sender, args) => term.Focus();
			term.IsKeyboardFocusWithinChanged += (sender, args) => {
				if (term.IsKeyboardFocusWithin) {
					// Opening and closing are posted through the dispatcher rather than run inside
					// the focus-change handler itself.
					Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => Open()));
				}
				else {
					Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => popup.IsOpen = false));
				}
			};

			popup.Child = grid;
			popup.PlacementTarget = term;
			popup.StaysOpen = false;
		}

		private void BuildItem()
		{
			var newItems = new List<PaletteItem>();
			foreach (var item in menu.Items.OfType<MenuItem>()) {
				BuildItem(item, "");
			}

			var screen = shell.ActiveItem as SlimScreen;
			var commands = screen?.Commands;
			if (commands != null) {
				foreach (var command in commands) {
					newItems
						.Add(new PaletteItem($"{screen.DisplayName} - {command.Name}",
							() => {
								if (command.CanExecute(null))
									command.Execute(null);
							}));
				}
			}

			listbox.ItemsSource = items = newItems;

			// Flattens the menu tree: a hidden item or a non-string header drops its whole branch,
			// and names build up along the path, so "_File" > "_Print" becomes "File - Print".
			void BuildItem(MenuItem item, string prefix)
			{
				if (item.Visibility != Visibility.Visible)
					return;
				if (!string.IsNullOrEmpty(prefix))
					prefix = prefix + " - ";

				if (!(item.Header is string))
					return;
				var name = prefix + HeaderToName(item.Header);
				if (item.Items.Count == 0) {
					// A leaf passes the Caliburn Message.Attach string set on the menu item to the
					// text box's InvokeDataContext.
					newItems.Add(new PaletteItem(name, () => term.InvokeDataContext((string) item.GetValue(Message.AttachProperty))));
				}
				else {
					foreach (var child in item.Items.OfType<MenuItem>()) {
						BuildItem(child, name);
					}
				}
			}
		}

		private void PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape) {
				Close();
			}
			if (e.Key == Key.Enter) {
				// Marked handled so the text box does not also process Enter.
				e.Handled = true;
				Enter(listbox.SelectedItem as PaletteItem);
			}
			if (e.Key == Key.Up) {
				// With nothing selected (index -1), both Up and Down land on the first entry; on
				// an empty list Down gives Min(-1, 0) = -1 and leaves nothing selected.
				listbox.SelectedIndex = Math.Max(0, listbox.SelectedIndex - 1);
				listbox.ScrollIntoView(listbox.SelectedItem);
			}
			if (e.Key == Key.Down) {
				listbox.SelectedIndex = Math.Min(listbox.Items.Count - 1, listbox.SelectedIndex + 1);
				listbox.ScrollIntoView(listbox.SelectedItem);
			}
		}

		private void Enter(PaletteItem item)
		{
			if (item != null) {
				item.Invoke();
				Close();
			}
		}

		private void Close()
		{
			popup.IsOpen = false;
			term.Text = "";
		}

		private void TextChanged(object sender, TextChangedEventArgs e)
		{
			if (string.IsNullOrEmpty(term.Text)) {
				listbox.ItemsSource = items;
			}
			else {
				var text = term.Text;
				// Each character goes through QuickSearch's character map before matching, and
				// characters without a mapping stay as typed.
				text = new string(text.Select(c => QuickSearch<int>.CharMap.GetValueOrDefault(c, c))
					.ToArray());

				var parts = text.Split(' ');
				// Every space-separated word must occur in the name, in any order and case, so "pr
				// ord" matches "Order - Print"; repeated spaces yield empty words, which match
				// every name.
				listbox.ItemsSource = items.Where(x => parts.All(y => x.Name.IndexOf(y, StringComparison.CurrentCultureIgnoreCase) >= 0)).ToList();
			}
		}

		private static string HeaderToName(object header)
		{
			// Underscores mark WPF access keys in menu headers, so "_Print" is shown as "Print".
			return header.ToString()
				.Replace("_", "");
		}

		public void Open()
		{
			BuildItem();
			popup.IsOpen = true;
		}

		public class PaletteItem
		{
			public PaletteItem(string name, Action action)
			{
				Name = name;
				Invoke = action;
			}

			public string Name { get; set; } 
			public Action Invoke { get; set; } 

			/// <summary>
			/// The list box is built in code without an item template, so it shows entries through
			/// this override.
			/// </summary>
			public override string ToString()
			{
				return Name;
			}
		}
	}
}
