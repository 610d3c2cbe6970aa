using System;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.ViewModels.Parts
{
	/// <summary>
	/// Search box of a list screen. SearchText is what is typed into the view's "SearchText" box;
	/// ActiveSearchTerm is the term the screen filters by. Enter applies the typed text, Escape
	/// clears both, and typing applies the text after a pause once it has at least minLength
	/// characters. A non-empty term shorter than minLength is never applied.
	/// </summary>
	public class SearchBehavior
	{
		private readonly SlimScreen screen;
		private readonly int minLength;
		// Held as an object, so that screens with a search load where WPF does not run.
		private object textBox;
		private IDisposable typing;

		public SearchBehavior(SlimScreen screen, int minLength = 0)
		{
			this.screen = screen;
			this.minLength = minLength;
			screen.ViewAttached += (sender, args) => Attach(args.View);
		}

		public NotifyValue<string> SearchText { get; } = new NotifyValue<string>("");
		public NotifyValue<string> ActiveSearchTerm { get; } = new NotifyValue<string>("");

		/// <summary>
		/// Applies the typed text; an empty text clears the term.
		/// </summary>
		public void Search()
		{
			var term = SearchText.Value?.Trim() ?? "";
			if (term.Length > 0 && term.Length < minLength)
				return;
			ActiveSearchTerm.Value = term;
		}

		/// <summary>
		/// Clears the typed text and the term; false when both were empty already, so Escape can
		/// go on to close the screen.
		/// </summary>
		public bool ClearSearch()
		{
			if (String.IsNullOrEmpty(SearchText.Value) && String.IsNullOrEmpty(ActiveSearchTerm.Value))
				return false;
			SearchText.Value = "";
			ActiveSearchTerm.Value = "";
			return true;
		}

		private void Attach(object view)
		{
			var element = view as FrameworkElement;
			var box = element?.FindName("SearchText") as TextBox
				?? element?.Descendants<TextBox>().FirstOrDefault(x => x.Name == "SearchText");
			if (box == null || box == textBox)
				return;
			// A box already bound by the view belongs to the screen's own property.
			if (box.GetBindingExpression(TextBox.TextProperty) != null)
				return;
			textBox = box;
			box.SetBinding(TextBox.TextProperty, new Binding(nameof(NotifyValue<string>.Value)) {
				Source = SearchText,
				Mode = BindingMode.TwoWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			});
			box.KeyDown += (sender, args) => {
				if (args.Key == Key.Enter) {
					Search();
					args.Handled = true;
				}
				else if (args.Key == Key.Escape) {
					args.Handled = ClearSearch();
				}
			};

			if (typing == null) {
				typing = SearchText.Changed()
					.Throttle(Consts.TextInputLoadTimeout, screen.UiScheduler)
					.Subscribe(_ => {
						var term = SearchText.Value?.Trim() ?? "";
						if (term.Length > 0 && term.Length >= minLength)
							ActiveSearchTerm.Value = term;
					});
				screen.CloseCancellation.Token.Register(() => typing.Dispose());
			}
		}
	}
}
