using System.IO;
using DrateMex.Net.Client.Models.Results;
using Microsoft.Win32;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The warning about an order before it goes to the check: OK goes on, cancel stops; the text can be saved to a
	/// file.
	/// </summary>
	public class OrderWarning : SlimScreen, ICancelable
	{
		public OrderWarning(string text, string header = "Внимание! Заказ собран не полностью")
		{
			DisplayName = "Предупреждение по заказу";
			Header = header;
			Text = text;
			WasCancelled = true;
		}

		public string Header { get; set; }
		public string Text { get; set; }
		public bool WasCancelled { get; private set; }

		public void OK()
		{
			WasCancelled = false;
			TryClose();
		}

		public void Save()
		{
			var dialog = new SaveFileDialog { FileName = DisplayName, DefaultExt = ".txt", Filter = "Текстовый файл (*.txt)|*.txt" };
			if (dialog.ShowDialog() == true)
				File.WriteAllText(dialog.FileName, Text);
		}
	}
}
