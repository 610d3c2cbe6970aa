/*
 * Lays out one tag per row through FixedDocumentHelper.BuildFixedDoc, which gets the page size,
 * the rows and a function that turns a row into a visual element. The tag type given to the
 * constructor decides whether that function is PriceTag or RackingMap. Each tag is a fixed-width
 * stack of centred, wrapping text blocks inside a thin black border.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.Models.Print
{
	/// <summary>
	/// Price tags (client, product, price, series, document) or racking maps (product, series, document, barcode,
	/// address) of the given rows, one per row, laid out on pages like the barcode labels.
	/// </summary>
	public class TagDocument : IFixedDocumentBuilder
	{
		private readonly List<TagPrintable> lines;
		private readonly TagType type;

		public TagDocument(IEnumerable<TagPrintable> lines, TagType type)
		{
			// The rows are materialised once here, so a lazy sequence is enumerated at
			// construction and not on each Build.
			this.lines = lines.ToList();
			this.type = type;
		}

		public FixedDocument Build(Size pageSize)
		{
			// The cast gives both branches of the conditional one delegate type, and any tag type
			// other than RackingMap prints price tags.
			return FixedDocumentHelper.BuildFixedDoc(pageSize, lines, type == TagType.RackingMap ? (System.Func<TagPrintable, FrameworkElement>)RackingMap : PriceTag);
		}

		private FrameworkElement PriceTag(TagPrintable line)
		{
			// The width of 170 fixes the tag's width, and the product name is held to a height of
			// 36, so a long name does not make the tag taller.
			var panel = new StackPanel { Width = 170 };
			panel.Children.Add(Text(line.ClientName, 8));
			panel.Children.Add(Text(line.Product, 10, FontWeights.Bold, 36));
			// A missing retail price prints an empty line, so the lines below it stay in place.
			panel.Children.Add(Text(line.RetailCost == null ? "" : $"{line.RetailCost:0.00} руб.", 18, FontWeights.Bold));
			panel.Children.Add(Text($"Серия: {line.SerialNumber}", 7));
			panel.Children.Add(Text($"{line.ProviderDocumentId} от {line.DocumentDate:d}", 7));
			return Frame(panel);
		}

		private FrameworkElement RackingMap(TagPrintable line)
		{
			// Racking maps are wider, at 240, and give the product name up to 48 of height.
			var panel = new StackPanel { Width = 240 };
			panel.Children.Add(Text(line.Product, 12, FontWeights.Bold, 48));
			panel.Children.Add(Text($"Серия: {line.SerialNumber}", 9));
			panel.Children.Add(Text($"Накладная: {line.ProviderDocumentId} от {line.DocumentDate:d}", 9));
			panel.Children.Add(Text($"Штрихкод: {line.Barcode}", 9));
			panel.Children.Add(Text(line.AddressName, 8));
			return Frame(panel);
		}

		private static FrameworkElement Frame(UIElement content)
		{
			return new Border {
				BorderBrush = Brushes.Black,
				BorderThickness = new Thickness(0.5),
				Padding = new Thickness(2),
				Margin = new Thickness(1),
				Child = content,
			};
		}

		// height limits a wrapped text to its lines; NaN leaves it to the content.
		private static TextBlock Text(string text, double size, FontWeight? weight = null, double height = double.NaN)
		{
			return new TextBlock {
				Text = text,
				FontSize = size,
				FontWeight = weight ?? FontWeights.Normal,
				TextWrapping = TextWrapping.Wrap,
				TextAlignment = TextAlignment.Center,
				Height = height,
			};
		}
	}
}
