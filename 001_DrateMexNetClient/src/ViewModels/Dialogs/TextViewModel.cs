using System.IO;
using Caliburn.Micro;
using Microsoft.Win32;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// A dialog with a header and a long read-only text, such as a list of errors, which can be saved to a file
	/// (view Views/Dialogs/TextView).
	/// </summary>
	public class TextViewModel : Screen
	{
		public TextViewModel(string text)
		{
			Text = text;
		}

		public string Header { get; set; }
		public string Text { get; set; }

		public void Save()
		{
			var dialog = new SaveFileDialog { FileName = DisplayName, DefaultExt = ".txt", Filter = "Текстовый файл (*.txt)|*.txt" };
			if (dialog.ShowDialog() == true)
				File.WriteAllText(dialog.FileName, Text);
		}
	}
}
