using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using Microsoft.Win32;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Shows a printable document (IDocModel) as a flow document that can be printed or saved (view Views/Dialogs/DocModel).
	/// </summary>
	public class DocModel<T> : SlimScreen where T : IDocModel
	{
		public DocModel(T model)
		{
			Model = model;
			DisplayName = model.DisplayName;
		}

		public T Model { get; }
		public NotifyValue<FlowDocument> Document { get; set; } = new NotifyValue<FlowDocument>();

		protected override void OnInitialize()
		{
			base.OnInitialize();
			Model.Init(Config);
			Document.Value = Model.ToFlowDocument();
		}

		public void Print()
		{
			var dialog = new PrintDialog();
			if (dialog.ShowDialog() == true)
				dialog.PrintDocument(((IDocumentPaginatorSource)Document.Value).DocumentPaginator, DisplayName);
		}

		public void Save()
		{
			var dialog = new SaveFileDialog { FileName = DisplayName, DefaultExt = ".rtf", Filter = "Документ RTF (*.rtf)|*.rtf" };
			if (dialog.ShowDialog() != true)
				return;
			using (var stream = File.Create(dialog.FileName))
				new TextRange(Document.Value.ContentStart, Document.Value.ContentEnd).Save(stream, DataFormats.Rtf);
		}
	}
}
