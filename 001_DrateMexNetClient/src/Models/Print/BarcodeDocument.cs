/*
 * Lays out barcode labels on fixed pages. The constructor expands each TagPrintable into as many
 * list entries as its BarcodeCopyCount, so a line with count 3 prints three labels and a count of
 * zero or less prints none. Build passes the page size, that expanded list and Normal to
 * FixedDocumentHelper.BuildFixedDoc, which gets one label element per entry from Normal.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DrateMex.Net.Client.Helpers;
using Grid = System.Windows.Controls.Grid;

namespace DrateMex.Net.Client.Models.Print
{
	public class BarcodeDocument : IFixedDocumentBuilder
	{
		private List<TagPrintable> lines = new List<TagPrintable>();

		public BarcodeDocument(IList<TagPrintable> lines)
		{
			foreach (var line in lines) {
				for (var i = 0; i < line.BarcodeCopyCount; i++) {
					this.lines.Add(line);
				}
			}
		}

		public FixedDocument Build(Size pageSize)
		{
			return FixedDocumentHelper.BuildFixedDoc(pageSize, lines, Normal);
		}

		/// <summary>
		/// Builds one label as a 100 by 66 grid with two equal columns; the row heights 16 + 26 + 8
		/// + 8 + 8 add up to exactly 66, so the rows fill the label.
		/// </summary>
		private FrameworkElement Normal(TagPrintable line)
		{
			var panel = new Grid() {
				Width = 100,
				Height = 66,
				Margin = new Thickness(1),
			};
			panel.ColumnDefinitions.Add(new ColumnDefinition());
			panel.ColumnDefinitions.Add(new ColumnDefinition());
			panel.RowDefinitions.Add(new RowDefinition() {
				Height = new GridLength(16, GridUnitType.Pixel)
			});
			panel.RowDefinitions.Add(new RowDefinition() {
				Height = new GridLength(26, GridUnitType.Pixel)
			});
			panel.RowDefinitions.Add(new RowDefinition() {
				Height = new GridLength(8, GridUnitType.Pixel)
			});
			panel.RowDefinitions.Add(new RowDefinition(){
				Height = new GridLength(8, GridUnitType.Pixel)
			});
			panel.RowDefinitions.Add(new RowDefinition() {
				Height = new GridLength(8, GridUnitType.Pixel)
			});

			// The image is asked for at 100 by 16 to fill the first row; if MakeBarcode returns
			// null, the label still prints with that row left empty.
			var barcodeImage = PrintHelper.MakeBarcode(line.Barcode, 100, 16);
			if (barcodeImage != null) {
				var barcode = new Image {
					Source = barcodeImage
				};
				barcode.SetValue(Grid.ColumnSpanProperty, 2);
				panel.Children.Add(barcode);
			}

			// LineHeight 8 with BlockLineHeight fixes each line at 8 units, so Height 24 holds up
			// to three wrapped lines of product name inside the 26-unit row.
			var product = new TextBlock {
				TextAlignment = TextAlignment.Center,
				TextWrapping = TextWrapping.Wrap,
				FontSize = 8,
				Text = line.Product,
				Margin = new Thickness(0, 2, 0, 0),
				Padding = new Thickness(0),
				LineHeight = 8,
				LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
				Height = 24,
			};
			product.SetValue(Grid.RowProperty, 1);
			product.SetValue(Grid.ColumnSpanProperty, 2);
			panel.Children.Add(product);

			var veterBarcode = new TextBlock {
				FontSize = 7,
				Text = line.Barcode,
				Margin = new Thickness(0),
				Padding = new Thickness(0),
			};
			veterBarcode.SetValue(Grid.RowProperty, 2);
			panel.Children.Add(veterBarcode);

			// The price spans rows 2 and 3 of the right column, 16 units tall, to fit the larger
			// font. A null RetailCost leaves it blank, and 12.5 shows as "12.50".
			var price = new Label {
				FontSize = 12,
				FontWeight = FontWeights.Bold,
				Content = line.RetailCost?.ToString("0.00"),
				HorizontalAlignment = HorizontalAlignment.Right,
				Margin = new Thickness(0),
				Padding = new Thickness(0),
			};
			price.SetValue(Grid.RowProperty, 2);
			price.SetValue(Grid.ColumnProperty, 1);
			price.SetValue(Grid.RowSpanProperty, 2);
			panel.Children.Add(price);

			var serialNumber = new TextBlock {
				FontSize = 7,
				Text = line.SerialNumber,
				Margin = new Thickness(0),
				Padding = new Thickness(0),
			};
			serialNumber.SetValue(Grid.RowProperty, 3);
			panel.Children.Add(serialNumber);

			var code = new TextBlock() {
				Text = line.ProviderDocumentId,
				FontSize = 7,
				Margin = new Thickness(0),
				Padding = new Thickness(0),
			};
			code.SetValue(Grid.RowProperty, 4);
			panel.Children.Add(code);
			// The document date sits on the last row in the right column, opposite the
			// ProviderDocumentId on the left.
			var date = new TextBlock {
				FontSize = 7,
				Text = line.DocumentDate.ToShortDateString(),
				HorizontalAlignment = HorizontalAlignment.Right,
				Margin = new Thickness(0),
				Padding = new Thickness(0),
			};
			date.SetValue(Grid.RowProperty, 4);
			date.SetValue(Grid.ColumnProperty, 1);
			panel.Children.Add(date);

			return panel;
		}
	}
}
