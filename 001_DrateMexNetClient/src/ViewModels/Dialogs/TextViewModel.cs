using Caliburn.Micro;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// A dialog with a header and a long read-only text, such as a list of errors.
	/// </summary>
	public class TextViewModel : Screen
	{
		public TextViewModel(string text)
		{
			Text = text;
		}

		public string Header { get; set; }
		public string Text { get; set; }
	}
}
