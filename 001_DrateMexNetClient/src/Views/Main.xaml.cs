/*
 * Runs the main screen. Once loaded, it sizes the date column of the Newses grid and moves focus
 * to the grid. Each recognised key press becomes a one-character string in the view model's
 * EnteredKey.Value. Digits come from the top row or the numpad, and Latin letters come out
 * lowercase under an English layout. Under a Russian layout, letters and six punctuation keys give
 * the Cyrillic letter on the same physical key, with Enter and Space both giving a space.
 */
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using DrateMex.Net.Client.Helpers;
using Key = System.Windows.Input.Key;
using UserControl = System.Windows.Controls.UserControl;

namespace DrateMex.Net.Client.Views
{
	public partial class Main : UserControl
	{
		/// <summary>
		/// Null when DataContext is not a ViewModels.Main, and the key handler relies on it being
		/// set.
		/// </summary>
		public ViewModels.Main Model => DataContext as ViewModels.Main;

		public Main()
		{
			InitializeComponent();

			Loaded += (sender, args) =>
			{
				Newses.CalculateColumnWidth("0000.00.00", "Дата");
				DataGridHelper.Focus(Newses);
			};

			KeyDown += (sender, args) => {
				// The checks run top to bottom and the first match returns. Keys that match
				// nothing leave EnteredKey unchanged.
				if (!args.KeyboardDevice.IsKeyDown(Key.LeftCtrl) && !args.KeyboardDevice.IsKeyDown(Key.RightCtrl)
					&& args.Key >= Key.D0 && args.Key <= Key.D9) {
					// Key.D7 prints as "D7", so Substring(1, 1) yields "7".
					Model.EnteredKey.Value = args.Key.ToString().Substring(1, 1);
					return;
				}
				if (args.Key >= Key.NumPad0 && args.Key <= Key.NumPad9) {
					// Key.NumPad7 prints as "NumPad7", so Substring(6, 1) yields "7".
					Model.EnteredKey.Value = args.Key.ToString().Substring(6, 1);
					return;
				}
				if (args.Key >= Key.A && args.Key <= Key.Z && InputLanguage.CurrentInputLanguage.Culture.TwoLetterISOLanguageName == "en") {
					Model.EnteredKey.Value = args.Key.ToString().ToLower();
					return;
				}
				if (args.Key >= Key.A && args.Key <= Key.Z && InputLanguage.CurrentInputLanguage.Culture.TwoLetterISOLanguageName == "ru") {
					Model.EnteredKey.Value = TranslateToRus(args.Key.ToString());
					return;
				}
				if (args.Key == Key.OemOpenBrackets && InputLanguage.CurrentInputLanguage.Culture.TwoLetterISOLanguageName == "ru") {
					Model.EnteredKey.Value = "х";
					return;
				}
				if (args.Key == Key.OemCloseBrackets && InputLanguage.CurrentInputLanguage.Culture.TwoLetterISOLanguageName == "ru") {
					Model.EnteredKey.Value = "ъ";
					return;
				}
				if (args.Key == Key.OemSemicolon && InputLanguage.CurrentInputLanguage.Culture.TwoLetterISOLanguageName == "ru") {
					Model.EnteredKey.Value = "ж";
					return;
				}
				if (args.Key == Key.OemQuotes && InputLanguage.CurrentInputLanguage.Culture.TwoLetterISOLanguageName == "ru") {
					Model.EnteredKey.Value = "э";
					return;
				}
				if (args.Key == Key.OemComma && InputLanguage.CurrentInputLanguage.Culture.TwoLetterISOLanguageName == "ru") {
					Model.EnteredKey.Value = "б";
					return;
				}
				if (args.Key == Key.OemPeriod && InputLanguage.CurrentInputLanguage.Culture.TwoLetterISOLanguageName == "ru") {
					Model.EnteredKey.Value = "ю";
					return;
				}
				if (args.Key == Key.Enter || args.Key == Key.Space) {
					Model.EnteredKey.Value = " ";
				}
			};
		}

		public string TranslateToRus(string inputEn)
		{
			var en = "QWERTYUIOPASDFGHJKLZXCVBNM".ToCharArray();
			var ru = "йцукенгшщзфывапролдячсмить".ToCharArray();
			// Both arrays follow the same keyboard order, so "Q" at index 0 maps to "й". Input
			// comes only from Key.A through Key.Z here, so the index is never -1.
			int indexEnTranslate = System.Array.IndexOf(en, inputEn[0]);
			return ru[indexEnTranslate].ToString();
		}
	}
}
