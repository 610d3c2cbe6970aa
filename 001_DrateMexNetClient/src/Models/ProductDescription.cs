using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.ViewModels;
using DrateMex.Net.Client.ViewModels.Inventory;
using GraphQL;
using StrawberryShake;

namespace DrateMex.Net.Client.Models
{
	/// <summary>
	/// The description of a product (the instruction leaflet) kept by the API server, loaded by the
	/// description id of its catalog name and shown as a document: the name, then one headed
	/// paragraph for every filled section.
	/// </summary>
	public class ProductDescription : IDocModel
	{
		public ProductDescription(uint id)
		{
			Id = id;
		}

		public uint Id { get; }
		public Description Description { get; private set; }
		public string DisplayName => "Описание";

		// A catalog name stands for its description; it is shown only when it has one.
		public static implicit operator ProductDescription(CatalogName name) => new ProductDescription(name.DescriptionId.Value);

		public async Task Load(GQLClient client, CancellationToken token)
		{
			var result = await client.GraphQLQuery<LoadDescription>(new GraphQLRequest {
				Query = GQLClient.GetQuery("LoadDescription"),
				Variables = new { id = Id }
			}, token);
			Description = result?.Description;
			if (Description == null)
				throw new EndUserException("Описание препарата не найдено");
		}

		public void Init(Config.Config config)
		{
		}

		public FlowDocument ToFlowDocument()
		{
			var document = new FlowDocument { FontSize = 12, FontFamily = SystemFonts.MessageFontFamily };
			if (Description == null)
				return document;
			document.Blocks.Add(new Paragraph(new Bold(new Run(Description.Name)) { FontSize = 16 }));
			Section(document, "Английское название", Description.EnglishName);
			Section(document, "Описание", Description.DescriptionText);
			Section(document, "Состав", Description.Composition);
			Section(document, "Форма выпуска", Description.ProductForm);
			Section(document, "Фармакологическое действие", Description.PharmacologicalAction);
			Section(document, "Показания к применению", Description.IndicationsForUse);
			Section(document, "Способ применения и дозы", Description.Dosing);
			Section(document, "Побочные действия", Description.SideEffect);
			Section(document, "Взаимодействие", Description.Interaction);
			Section(document, "Особые указания", Description.Warnings);
			Section(document, "Условия хранения", Description.Storage);
			Section(document, "Срок годности", Description.Expiration);
			return document;
		}

		private static void Section(FlowDocument document, string header, string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return;
			document.Blocks.Add(new Paragraph(new Bold(new Run(header))) { Margin = new Thickness(0, 10, 0, 0) });
			document.Blocks.Add(new Paragraph(new Run(text)) { Margin = new Thickness(0) });
		}
	}
}
