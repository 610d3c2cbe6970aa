/*
 * Lays out a landscape WPF flow document: a price-agreement protocol for the waybill lines flagged
 * ActualVitallyImportant. It holds a right-aligned appendix note, a title with the provider
 * document number and date, supplier and recipient lines, a 23-column price table and a signature
 * block. The constructor filters the lines and fixes the settings and styles, and BuildDoc then
 * appends the blocks in reading order. Four helpers switch on the waybill's Taxation, so the tax
 * mode decides which retail columns show numbers, dashes or blanks. While a DocumentTemplate is
 * pending, the Block and Header overrides move paragraphs into it instead of the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NHibernate.Linq.Visitors;

namespace DrateMex.Net.Client.Models.Print
{
	public class WaybillProtocolDocument2: BaseDocument
	{
		private Waybill waybill;
		private WaybillSettings settings;
		private DocumentTemplate template;
		/// <summary>
		/// Only the lines flagged ActualVitallyImportant, copied into a list once in the
		/// constructor; every table row comes from this list.
		/// </summary>
		private IList<WaybillLine> lines;
		/// <summary>
		/// Holds what Setup(waybill) returns; it supplies the document number, date and signer name
		/// for the title and caption.
		/// </summary>
		private WaybillProtocolDocumentSettings docSettings;

		public WaybillProtocolDocument2(Waybill waybill, IList<WaybillLine> lines)
		{
			// The page size set next is 1069 by 756 device-independent units, wider than tall, so
			// pages lay out in landscape.
			doc.PagePadding = new Thickness(29);
			((IDocumentPaginatorSource)doc).DocumentPaginator.PageSize = new Size(1069, 756);
			this.waybill = waybill;
			this.settings = waybill.WaybillSettings;
			this.lines = lines.Where(x => x.ActualVitallyImportant).ToList();
			// If either the stored Settings or its WaybillProtocolDoc is null, fresh defaults are
			// used. Setup's return value then replaces them, so later code only sees the prepared
			// object.
			docSettings = settings.Settings?.WaybillProtocolDoc ?? new WaybillProtocolDocumentSettings();

			docSettings = docSettings.Setup(waybill);
			Settings = docSettings;

			BlockStyle = new Style(typeof(Paragraph));
			BlockStyle.Setters.Add(new Setter(Control.FontSizeProperty, 10.0d));
			BlockStyle.Setters.Add(new Setter(System.Windows.Documents.Block.MarginProperty, new Thickness(0, 1, 0, 1)));

			// Each style is based on the one the base already holds, so its setters carry over and
			// only font size, weight and margin are overridden here.
			HeaderStyle = new Style(typeof(Run), HeaderStyle);
			HeaderStyle.Setters.Add(new Setter(Control.FontSizeProperty, 11.0d));
			HeaderStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Normal));
			HeaderStyle.Setters.Add(new Setter(System.Windows.Documents.Block.MarginProperty, new Thickness(0, 0, 0, 0)));

			TableHeaderStyle = new Style(typeof(TableCell), TableHeaderStyle);
			TableHeaderStyle.Setters.Add(new Setter(Control.FontSizeProperty, 10.0d));

			CellStyle = new Style(typeof(TableCell), CellStyle);
			CellStyle.Setters.Add(new Setter(Control.FontSizeProperty, 10.0d));

			PrintHeader = false;
			doc.PagePadding = new Thickness(36, 6, 26, 6);
		}

		protected override void BuildDoc()
		{
			var blocks = doc.Blocks;
			var pril = new Paragraph(new Run("ПРИЛОЖЕНИЕ\r\n" +
				"к Правилам установления предельных размеров оптовых\r\n" +
				"и предельных размеров розничных надбавок\r\n" +
				"к фактическим отпускным ценам, установленным\r\n" +
				"производителями лекарственных препаратов, включенных\r\n" +
				"в перечень жизненно необходимых и важнейших лекарственных\r\n" +
				"препаратов, в субъектах Российской Федерации\r\n" +
				"(в ред. Постановления Правительства РФ от 16.12.2019 № 1683)") { FontSize = 8.0 }) {
				TextAlignment = TextAlignment.Right,
			};
			blocks.Add(pril);

			Paragraph foot = Header($"ПРОТОКОЛ\r\nсогласования цен поставки лекарственных препаратов, включенных в перечень жизненно необходимых и важнейших\r\nлекарственных препаратов по документу {this.docSettings.ProviderDocumentId} от {this.docSettings.DocumentDate:d}");
			// The first inline is cast to Run to make it bold, so this relies on Header building
			// its paragraph with a Run first; any other inline would make the cast throw.
			foot.TextAlignment = TextAlignment.Center;
			((Run)foot.Inlines.FirstInline).FontWeight = FontWeights.Bold;
			doc.Blocks.Add(new BlockUIContainer(this.StrokeBlock(waybill.SupplierName, "поставщик (организация оптовой торговли)")));
			// The address in brackets is OrgAddress when it is non-empty and Address otherwise,
			// giving text such as "Name (OrgAddress)".
			doc.Blocks.Add(new BlockUIContainer(this.StrokeBlock(settings.Name + " (" + (string.IsNullOrEmpty(settings.OrgAddress) ? settings.Address : settings.OrgAddress) +")", "получатель (организация оптовой торговли или организации розничной торговли)")));
			// Twenty-three columns. Each row array below holds one value per column in this same
			// order, so a column added or moved here must be added or moved there too.
			var columns = new[] {
				new PrintColumn("Международное непатентованное наименование (химическое или группировочное)", 60),
				new PrintColumn(
					"Торговое наименование, лекарственная\u00a0форма, дозировка, количество\u00a0в потребительской\u00a0упаковке, штриховой код",
					100),
				new PrintColumn("Серия", 33),
				new PrintColumn("Производитель", 60),
				new PrintColumn("Зарегистрированная предельная отпускная цена, установленная производителем\u00a0(рублей)", 40),
				new PrintColumn("без НДС (рублей)", 40),
				new PrintColumn("с НДС (рублей)", 40),
				new PrintColumn("Дата реализации производителем", 40),
				new PrintColumn("УСН\nЕНВД\n(рублей)", 40),
				new PrintColumn("без НДС (рублей)", 40),
				new PrintColumn("с НДС (рублей)", 40),
				new PrintColumn("в проц.", 40),
				new PrintColumn("в руб.", 40),
				new PrintColumn("УСН\nЕНВД\n(рублей)", 40),
				new PrintColumn("без НДС (рублей)", 40),
				new PrintColumn("с НДС (рублей)", 40),
				new PrintColumn("в проц.", 40),
				new PrintColumn("в руб.", 40),
				new PrintColumn("в проц.", 40),
				new PrintColumn("в руб.", 40),
				new PrintColumn("УСН\nЕНВД\n(рублей)", 40),
				new PrintColumn("без НДС (рублей)", 33),
				new PrintColumn("Фактическая отпускная цена организации розничной торговли с\u00a0НДС\u00a0(рублей)", 40)
			};

			// The two numbers of each group line up with zero-based positions in columns. For
			// example, 5 and 6 are the "without VAT" and "with VAT" pair after the registered
			// price, and 8 to 10 are the three wholesale price columns.
			var groups = new[] {
				new ColumnGroup("Фактическая отпускная цена, установленная производителем\u00a0(рублей)", 5, 6),
				new ColumnGroup("Отпускная цена организации оптовой торговли", 8, 10),
				new ColumnGroup("Размер оптовой надбавки организации оптовой торговли", 11, 12),
				new ColumnGroup("Отпускная цена организации оптовой торговли", 13, 15),
				new ColumnGroup("Суммарный размер оптовых надбавок организаций оптовой торговли", 16, 17),
				new ColumnGroup("Размер розничной надбавки организации розничной торговли", 18, 19),
				new ColumnGroup("Фактическая отпускная цена организации розничной торговли без\u00a0НДС\u00a0(рублей)", 20, 21)
			};

			// Each row has 23 entries. Prices print with two decimals, and a missing value prints
			// as an empty string. Select is deferred, so the retail helpers run only when
			// BuildRows enumerates the rows.
			var rows = lines.Select((l, i) => new object[] {
				l.SupplierMnn,
				l.Product + ", " + l.Gtin,
				l.SerialNumber,
				l.Producer,
				l.RegistryCost?.ToString("0.00") ?? "",
				l.ProducerCost?.ToString("0.00") ?? "",
				l.ProducerPriceWithNds?.ToString("0.00") ?? "",
				l.ProducerSaleDate?.ToShortDateString() ?? "",
				l.PrimaryWholesalePriceUsn?.ToString("0.00") ?? "",
				l.PrimaryWholesalePriceWithoutNds?.ToString("0.00") ?? "",
				l.PrimaryWholesalePriceNds?.ToString("0.00") ?? "",
				l.PrimaryWholesaleMarkupPercent?.ToString("0.00") ?? "",
				l.PrimaryWholesaleMarkupCurrency?.ToString("0.00") ?? "",
				l.WholesalePriceUsn?.ToString("0.00") ?? "",
				l.WholesalePriceWithoutNds?.ToString("0.00") ?? "",
				l.WholesalePriceNds?.ToString("0.00") ?? "",
				l.WholesaleMarkupPercent?.ToString("0.00") ?? "",
				l.WholesaleMarkupCurrency?.ToString("0.00") ?? "",
				l.RetailMarkup?.ToString("0.00") ?? "",
				GetRetailMarkupInRubles(l),
				GetRetailCost(l),
				GetRetailNds(l),
				GetRetailCostNDS(l)
			});

			var table = BuildTableHeader(columns, groups);

			var header = new TableRow();
			// Adds a row that numbers the columns 1 to 23 in the first row group, before BuildRows
			// adds any data.
			for (int i = 1; i <= columns.Length; i++)
				header.Cells.Add(new TableCell(new Paragraph(new Run(i.ToString()))) {Style = TableHeaderStyle});
			table.RowGroups[0].Rows.Add(header);

			BuildRows(rows, columns, table);
			doc.Blocks.Add(table);
			doc.Blocks.Add(new BlockUIContainer(this.Caption()));
		}

		/// <summary>
		/// Under Envd this column gets the retail cost. Under Nds it gets a dash, and under any
		/// other taxation it is left blank.
		/// </summary>
		private string GetRetailCost(WaybillLine line)
		{
			if (this.waybill.WaybillSettings.Taxation == Taxation.Envd && line.RetailCost.HasValue)
				return line.RetailCost.Value.ToString("0.00");
			// Under Envd with no RetailCost, neither branch matches and the cell stays blank.
			if (this.waybill.WaybillSettings.Taxation == Taxation.Nds)
				return "-";
			return "";
		}

		/// <summary>
		/// Under Nds a missing RetailCost prints as an empty cell.
		/// </summary>
		private string GetRetailCostNDS(WaybillLine line)
		{
			if (this.waybill.WaybillSettings.Taxation == Taxation.Nds)
				return line.RetailCost?.ToString("0.00") ?? "";
			// Under Envd the with-VAT column only shows a dash, and only when a retail price
			// exists.
			if (this.waybill.WaybillSettings.Taxation == Taxation.Envd)
				return line.RetailCost.HasValue ? "-" : "";
			return "";
		}

		private string GetRetailNds(WaybillLine line)
		{

			if (this.waybill.WaybillSettings.Taxation == Taxation.Envd)
				return line.RetailCost.HasValue ? "-" : "";
			// Takes VAT out of the retail price and truncates to two decimals rather than
			// rounding. For example, RetailCost 121.00 with Nds 20 gives 121 / 120 * 100 =
			// 100.833..., which becomes 10083 hundredths and prints as 100.83. A null Nds counts
			// as 0, so the full price is printed.
			if (this.waybill.WaybillSettings.Taxation == Taxation.Nds)
				return line.RetailCost.HasValue ? (Math.Truncate(line.RetailCost.Value / (100 + (line.Nds ?? 0)) * 100 * 100) / 100.00m).ToString("0.00") : "";
			return "";
		}

		/// <summary>
		/// The markup is retail minus supplier price, gross under Envd and net of VAT under Nds. If
		/// either price is missing, the result is null and prints blank. For example, 150.00 -
		/// 120.00 prints 30.00.
		/// </summary>
		private string GetRetailMarkupInRubles(WaybillLine line)
		{
			if (this.waybill.WaybillSettings.Taxation == Taxation.Envd)
				return line.RetailCost - line.SupplierCost != null
					? (line.RetailCost - line.SupplierCost)?.ToString("0.00")
					: "";
			if (this.waybill.WaybillSettings.Taxation == Taxation.Nds)
				return line.RetailCostWithoutNds - line.SupplierCostWithoutNds != null
					? (line.RetailCostWithoutNds - line.SupplierCostWithoutNds)?.ToString("0.00")
					: "";
			return "";
		}

		Grid Caption()
		{
			// Builds the caption through chained GridHelper.Cell calls, each call's result serving
			// as the next call's target. It holds the signature caption, the short-format document
			// date, the stamp mark, Person1Name and its name caption.
			var grid = new Grid();

			var empty = GridHelper.Cell(grid, 0, 0, new Label());

			var orgSubseriber = GridHelper.Cell(empty, 1, 0,
				new Label() {
					FontSize = 9,
					Content = "(подпись уполномоченного лица поставщика - организации\nоптовой торговли или организации розничной торговли -\nуказать нужное)",
					HorizontalContentAlignment = HorizontalAlignment.Center,
					BorderBrush = Brushes.Black,
					BorderThickness = new Thickness(0, 1, 0, 0),
					SnapsToDevicePixels = true,
				});
			GridHelper.Cell(orgSubseriber, 2, 0, new Label() {
				FontSize = 12,
				Content = docSettings.DocumentDate.ToString("d"),
				HorizontalContentAlignment = HorizontalAlignment.Center,
			});
			GridHelper.Cell(orgSubseriber, 3, 0,
				new Label() {
					FontSize = 9,
					Content = @"М.П.",
					HorizontalContentAlignment = HorizontalAlignment.Center,
					BorderBrush = Brushes.Black,
					BorderThickness = new Thickness(0, 1, 0, 0),
					SnapsToDevicePixels = true,
				});
			GridHelper.Cell(empty, 0, 1,
				new Label() {
					FontSize = 12,
					Content = docSettings.Person1Name,
					HorizontalContentAlignment = HorizontalAlignment.Center,
				});
			GridHelper.Cell(GridHelper.Cell(GridHelper.Cell(empty, 1, 1,
				new Label() {
					FontSize = 9,
					Content = @"(ф.и.о.)",
					HorizontalContentAlignment = HorizontalAlignment.Center,
					BorderBrush = Brushes.Black,
					BorderThickness = new Thickness(0, 1, 0, 0),
					SnapsToDevicePixels = true,
					Width = 200,
				}), 2, 1, new Label()), 3, 1, new Label());
			// Right alignment puts the whole signature block at the right edge of the page.
			grid.HorizontalAlignment = HorizontalAlignment.Right;
			return grid;
		}

		private Grid StrokeBlock(string text, string signature)
		{
			// A 1000-wide grid with two rows: the value in a centred 600-wide label, and the
			// caption under it.
			var grid = new Grid(){Width = 1000};
			grid.RowDefinitions.Add(new RowDefinition());
			grid.RowDefinitions.Add(new RowDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition());

			var target = grid;
			var main = GridHelper.Cell(target, 0, 0, new Label() {
				FontFamily = new FontFamily("Arial"),
				FontSize = 11,
				Content = text,
				HorizontalAlignment = HorizontalAlignment.Center,
				HorizontalContentAlignment = HorizontalAlignment.Center,
				Width = 600
			});
			target = grid;
			// The caption label's top border draws the line that the value above appears to sit
			// on.
			GridHelper.Cell(target, 1, 0,
				new Label() {
					FontFamily = new FontFamily("Arial"),
					FontSize = 9,
					Content = signature,
					HorizontalAlignment = HorizontalAlignment.Center,
					HorizontalContentAlignment = HorizontalAlignment.Center,
					BorderBrush = Brushes.Black,
					BorderThickness = new Thickness(0, 1, 0, 0),
					SnapsToDevicePixels = true,
					Width = 600
				});
			
			return grid;
		}

		private void TwoColumns()
		{
			template = new DocumentTemplate(null);
		}

		public override FrameworkContentElement GetHeader(int page, int pageCount)
		{
			// Returning null leaves every page without a running header.
			return null;
		}

		public override FrameworkContentElement GetFooter(int page, int pageCount)
		{
			// page is zero-based, hence the + 1. The print time is read each time a footer is
			// built, so it shows when the page was laid out.
			return new Paragraph(new Run($"страница {page + 1} из {pageCount}, время печати {DateTime.Now:dd.MM.yyyy HH:mm}")) {
				FontFamily = new FontFamily("Arial"),
				FontSize = 8
			};
		}

		protected override Paragraph Block(string text, Style style = null)
		{
			// Every paragraph made through Block or Header passes through CheckTemplate.
			var result = base.Block(text);
			CheckTemplate(result);
			return result;
		}

		public override Paragraph Header(string text)
		{
			var result = base.Header(text);
			CheckTemplate(result);
			return result;
		}

		private void CheckTemplate(Paragraph block)
		{
			// With no pending template the paragraph stays in the document; otherwise it is taken
			// out of doc.Blocks and added to the template.
			if (template != null) {
				doc.Blocks.Remove(block);
				Stash(block);
			}
		}

		private void Stash(FrameworkContentElement element)
		{
			template.Parts.Add(element);
			// Once the template reports ready, all its parts go into the document as one block.
			// Clearing template sends later paragraphs straight to the document again.
			if (template.IsReady) {
				doc.Blocks.Add(template.ToBlock());
				template = null;
			}
		}
	}
}
