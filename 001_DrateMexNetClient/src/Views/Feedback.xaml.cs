/*
 * Code-behind for the feedback form that filters what can be typed into the telephone field.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace DrateMex.Net.Client.Views
{
    public partial class Feedback : UserControl
    {
        public Feedback()
        {
            InitializeComponent();
        }

        private void TelephoneNumber_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var regex = new Regex("^[+]?[0-9]|[-()]");
            // Input passes if it starts with a digit, optionally after "+", or contains "-", "("
            // or ")". For example "7" passes and "a" is discarded.
            e.Handled = !regex.IsMatch(e.Text);
        }
    }
}
