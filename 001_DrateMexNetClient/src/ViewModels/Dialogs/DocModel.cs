using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using Caliburn.Micro;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.Models.Results;
using Microsoft.Win32;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// A dialog showing one document model (given, or made from its id and loaded from the API
	/// server), with saving to a file and printing.
	/// </summary>
	public class DocModel<T> : SlimScreen where T : IDocModel
	{
		public DocModel(T model)
		{
			Model = model;
			DisplayName = model.DisplayName;
		}

		// The model of the given id, e.g. the product description of a catalog name's description id.
		public DocModel(uint id)
			: this((T)Activator.CreateInstance(typeof(T), id))
		{
		}

		public T Model { get; }
		public NotifyValue<FlowDocument> Document { get; set; }

		// The document needs no addresses.
		protected override Task LoadAddresses()
		{
			return Task.CompletedTask;
		}

		public override async Task Load()
		{
			Model.Init(Config);
			if (Model is ProductDescription description)
				await description.Load(GQLClient, CloseCancellation.Token);
			Document.Value = Model.ToFlowDocument();
		}

		// The view's FlowDocumentScrollViewer named Document shows the document.
		protected override void OnViewAttached(object view, object context)
		{
			base.OnViewAttached(view, context);
			if ((view as FrameworkElement)?.FindName("Document") is FlowDocumentScrollViewer viewer)
				viewer.SetBinding(FlowDocumentScrollViewer.DocumentProperty, new Binding("Document.Value") { Source = this });
		}

		public void Save()
		{
			if (Document.Value == null)
				return;
			var dialog = new SaveFileDialog {
				FileName = DisplayName,
				DefaultExt = ".rtf",
				Filter = "Документ RTF (*.rtf)|*.rtf|Текст (*.txt)|*.txt"
			};
			if (dialog.ShowDialog() != true)
				return;
			var format = dialog.FilterIndex == 2 ? DataFormats.Text : DataFormats.Rtf;
			using (var stream = File.Create(dialog.FileName))
				new TextRange(Document.Value.ContentStart, Document.Value.ContentEnd).Save(stream, format);
		}

		public override PrintResult Print()
		{
			if (Document.Value == null)
				return null;
			// A document shown in the viewer cannot be paginated, so a new one is printed.
			return new PrintResult(DisplayName, new PrintableDoc(Model.ToFlowDocument()) { Name = DisplayName });
		}

		private class PrintableDoc : BaseDocument
		{
			public PrintableDoc(FlowDocument document)
			{
				doc = document;
			}

			protected override void BuildDoc()
			{
			}
		}
	}
}
