/*
 * Builds a printable WPF flow document for a Russian invoice ("счет-фактура") from a ShippingDoc.
 * The constructor picks the waybill settings for the document's address, records whether VAT
 * applies, and sets the page size and styles. BuildDoc lays out the blocks in order: an appendix
 * note, the labelled header rows, the goods table grouped by VAT rate with subtotals and a grand
 * total, per-rate VAT lines, and the signature area. GetHeader and GetFooter supply the running
 * text for each page. HeaderLine stores its grid container in headerBlock, so every header row
 * lands in one shared grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Inventory;
using Common.Tools;
using NHibernate.Linq;
using static DrateMex.Net.Client.Models.Print.GridHelper;

namespace DrateMex.Net.Client.Models.Print
{
	public class InventoryInvoiceDocument : BaseDocumentForExpenseDoc
	{
		private ShippingDoc shippingDoc;
		private InventoryInvoiceSettings docSettings;
		private Boolean isNDSTax;
		/// <summary>
		/// Created by the first HeaderLine call and reused by later calls. It is added to the
		/// document at that moment, so it follows whatever blocks were added before the first call.
		/// </summary>
		private BlockUIContainer headerBlock;
		private Style TableCellPriceStyle;

		public InventoryInvoiceDocument(ShippingDoc shippingDoc, Settings settings) : base(shippingDoc, true)
		{
			Name = "Счет-фактура";
			this.shippingDoc = shippingDoc;
			// The settings must hold a waybill entry for the document's address. Otherwise s is
			// null and the next line throws NullReferenceException.
			var s = settings.Waybills.FirstOrDefault(x => x.BelongsToAddress.Id == shippingDoc.Address.Id);
			// Controls every VAT split below: net price, tax column, subtotals and the per-rate
			// VAT lines.
			isNDSTax = s.Taxation == Taxation.Nds;
			Settings = docSettings = new InventoryInvoiceSettings(s, shippingDoc.ShipTo);
			doc.PagePadding = new Thickness(29);
			((IDocumentPaginatorSource)doc).DocumentPaginator.PageSize = new Size(1069, 756);
			BlockStyle = new Style(typeof(Paragraph)) {
				Setters = { new Setter(Control.FontSizeProperty, 10d), new Setter(System.Windows.Documents.Block.MarginProperty, new Thickness(0, 3, 0, 3)) }
			};
			// Based on the inherited header style, so its other setters are kept and only the font
			// size changes.
			HeaderStyle = new Style(typeof(Run), HeaderStyle) {
				Setters = { new Setter(Control.FontSizeProperty, 12d) }
			};
			TableHeaderStyle = new Style(typeof(TableCell), TableHeaderStyle) {
				Setters = { new Setter(Control.FontSizeProperty, 10d) }
			};
			// Right-aligned variant of the base cell style, kept for numeric columns.
			TableCellPriceStyle = new Style(typeof(TableCell), CellStyle) {
				Setters = { new Setter(TableCell.TextAlignmentProperty, TextAlignment.Right) }
			};
		}

		public override FrameworkContentElement GetHeader(int page, int pageCount)
		{
			// Page 0 reuses the base header at 8pt. Because of the "as" cast, a base header that
			// is not a Paragraph comes back as null.
			if (page == 0) {
				var p = base.GetHeader(page, pageCount) as Paragraph;
				if (p != null) {
					p.FontSize = 8;
				}
				return p;
			}
			// Later pages get a two-column strip: the invoice number and date on the left, and the
			// draft marker on the right while the document is not posted.
			var pageSize = ((IDocumentPaginatorSource)doc).DocumentPaginator.PageSize;
			var t = new Table() {
				FontFamily = new FontFamily("Arial"),
				FontSize = 8,
			};

			// The left column takes the page width minus 250, so with the 1069 width set in the
			// constructor it is 819 wide. The auto column gets the rest.
			t.Columns.Add(new TableColumn() {
				Width = new GridLength(pageSize.Width - 250),
			});
			t.Columns.Add(new TableColumn() {
				Width = GridLength.Auto,
			});
			t.RowGroups.Add(new TableRowGroup {
				Rows = {
					new TableRow {
						Cells = {
							new TableCell(new Paragraph(new Run($"Счет-фактура {shippingDoc.ExternalNumberdoc} от {shippingDoc.AccountingDate:d}"))),
							new TableCell(new Paragraph(new Run(shippingDoc.IsNotPosted ? "Проект документа" : ""))) {
								TextAlignment = TextAlignment.Right
							}
						}
					}
				}
			});
			return t;
		}

		public override FrameworkContentElement GetFooter(int page, int pageCount)
		{
			// The page index is zero-based, so page 0 of 3 prints "страница 1 из 3". The timestamp
			// is taken when the footer is built, not from the document.
			var p = new Paragraph(new Run($"страница {page + 1} из {pageCount}, время печати {DateTime.Now.ToString("dd.MM.yyyy HH:mm")}")) {
				FontFamily = new FontFamily("Arial"),
				FontSize = 8,
			};
			return p;
		}

		protected override void BuildDoc()
		{
			var appendixGrid = new Grid {
				HorizontalAlignment = HorizontalAlignment.Right,
				Children = {
					new Label {
						FontFamily = new FontFamily("Arial"),
						FontSize = 10,
						FontWeight = FontWeights.Normal,
						Content = "Приложение №1\n" +
							"к постановлению Правительства Российской Федерации\n" +
							"от 26 декабря 2011 г. №1137\n" +
							"(в ред. Постановления Правительства РФ от 02.04.2021 №154)"
					}
				},
				ColumnDefinitions = {
					new ColumnDefinition() {Width = GridLength.Auto},
					new ColumnDefinition() {Width = GridLength.Auto},
				},
				RowDefinitions = {
					new RowDefinition() {},
					new RowDefinition() {},
				}
			};
			// Pins the single label to row 0, column 0 of the appendix grid.
			appendixGrid.Children[0].SetValue(Grid.RowProperty, 0);
			appendixGrid.Children[0].SetValue(Grid.ColumnProperty, 0);
			// Added first, so the appendix note sits above the header block that the next call
			// creates.
			doc.Blocks.Add(new BlockUIContainer(appendixGrid));
			// Each call appends one row to the shared header grid, so the call order is the
			// printed order. The third argument is the form's field number, shown in brackets.
			HeaderLine("СЧЕТ-ФАКТУРА № ", $"{shippingDoc.ExternalNumberdoc} от {shippingDoc.AccountingDate:d}", "1", true);
			HeaderLine("ИСПРАВЛЕНИЕ № -- от --", "", "1a", true);
			HeaderLine("Продавец", docSettings.Seller, "2");
			HeaderLine("Адрес продавца", docSettings.SellerAddress, "2а");
			HeaderLine("ИНН/КПП", $"{docSettings.SellerInn}/{docSettings.SellerKpp}", "2б");
			HeaderLine("Грузоотправитель и его адрес", docSettings.From, "3");
			HeaderLine("Грузополучатель и его адрес", docSettings.To, "4");
			HeaderLine("К платежно-расчетному документу №_______________ от _______________", "", "5");
			HeaderLine("Покупатель", docSettings.Buyer, "6");
			HeaderLine("Адрес покупателя", docSettings.BuyerAddress, "6а");
			HeaderLine("ИНН/КПП покупателя", $"{docSettings.BuyerInn}/{docSettings.BuyerKpp}", "6б");
			HeaderLine("Валюта: наименование, код", "российский рубль, код 643", "7");
			HeaderLine("Идентификатор государственного контракта, договора(соглашения) (при наличии)", "", "8");

			// Eighteen columns. The numbering row below and the values built for each line must
			// keep this same count and order.
			var columns = new[] {
				new PrintColumn("№\nп.п", 26),
				new PrintColumn("Наименование товара (описание выполненных работ, оказанных услуг), имущественного права", 150),
				new PrintColumn("Код тов-\nара", 26),
				new PrintColumn("код", 26),
				new PrintColumn("условное обозначение (национальное)", 45),
				new PrintColumn("Коли-чество (объем )", 40),
				new PrintColumn("Цена (тариф) за ед. изм.", 54),
				new PrintColumn("Стоимость товаров (работ, услуг), имуществен-ных прав без налога - всего", 69),
				new PrintColumn("В том числе сумма акциза", 35),
				new PrintColumn("Нало-говая став-ка", 40),
				new PrintColumn("Сумма налога, предъяв-ляемая покупате-лю", 49),
				new PrintColumn("Стоимость товаров (работ, услуг), имуществен-ных прав с налогом -всего", 69),
				new PrintColumn("цифровой код", 54),
				new PrintColumn("краткое наименование", 81),
				new PrintColumn("Регистра-\nционный\nномер\nдекларации на\nтовары или\nрегистра-\nционный номер партии", 78),
				new PrintColumn("Код", 27),
				new PrintColumn("условное\nобозначение", 81),
				new PrintColumn("Количество\nтовара\nподлежащего\nпрослеживаемо\nсти, в\nколичественной\nединице\nизмерения", 54),
			};
			// The numbers are zero-based positions in columns: 3–4 are the unit code and name,
			// 12–13 the country code and name, 15–16 the traceability unit code and name.
			var specialHeaderRows = new ColumnGroup[] {
				new ColumnGroup("Единица измерения", 3, 4),
				new ColumnGroup("Страна происхождения товара", 12, 13),
				new ColumnGroup("Количестванная \nединица измерения\nтовара,используемая" +
					"\nв целях\nосуществления\nпрослеживаемости", 15, 16),
			};
			var table = BuildTableHeader(columns, specialHeaderRows);
			// Zeroes only the top margin, so the table sits directly under the header grid.
			table.Margin = new Thickness(table.Margin.Left, 0, table.Margin.Right, table.Margin.Bottom);


			var header = new TableRow();
			// Column-number row with one label per column. These labels must stay in step with the
			// columns array.
			new[] { "1", "1а", "1б", "2", "2а", "3", "4", "5", "6", "7", "8", "9", "10", "10а", "11", "12", "12а", "13" }.Each(i => {
				var c = Cell(i);
				c.TextAlignment = TextAlignment.Center;
				c.FontSize = 7;
				c.FontWeight = FontWeights.Normal;
				header.Cells.Add(c);
			});

			table.RowGroups[0].Rows.Add(header);

			table.FontSize = 10;
			columns[3].CellStyle = TableCellPriceStyle;
			// With VAT, lines are grouped by rate in ascending order, and a null rate sorts first.
			// Without VAT, the key is always null, so there is a single group and a single
			// subtotal.
			var group = from l in shippingDoc.Lines
						group l by isNDSTax ? l.Nds : (int?)null into g
						orderby g.Key
						select g;
			// Shared across groups, so numbering continues from one rate group to the next. It is
			// incremented inside the query, as the rows are enumerated.
			var indexString = 0;
			foreach (var rows in group) {
				// Prices are VAT-inclusive and split back out. For example, RetailSum 120 at Nds
				// 20 gives a net of 120*100/120 = 100 and a tax of 120*20/120 = 20. With a null
				// rate, net equals retail and the tax cell is null. Quantity is cast to int, so
				// fractional amounts are truncated.
				var data = from l in rows.OrderBy(l => l.Product)
						   select new object[]
						   {
							    ++ indexString,
								l.Product, "  -", null, l.Stock.Unit,
								(int)l.Quantity,
								isNDSTax && l.Nds != null ? (l.RetailCost * 100) / (100+l.Nds) : l.RetailCost,
								isNDSTax && l.Nds != null ? (l.RetailSum * 100) / (100+l.Nds) :  l.RetailSum, l.ExciseTax,
								isNDSTax ? $"{l.Nds}%" : "",
								isNDSTax && l.Nds != null ? (l.RetailSum * l.Nds) / (100 + l.Nds) : null,
								l.RetailSum, l.Stock.CountryCode,
								l.Stock.Country, l.BillOfEntryNumber, " -", " -", " -",
							};

				BuildRows(data, columns, table);

				// The subtotal row repeats the per-line formulas summed over the group. Its span
				// counts must add up so the sums sit under the net, tax and gross columns.
				var tr = new TableRow() { FontWeight = FontWeights.Bold };
				tr.Cells.Add(Cell("Итого", 7));
				tr.Cells.Add(Cell(rows.Sum(l => isNDSTax && l.Nds != null ? (l.RetailSum * 100) / (100+l.Nds) : l.RetailSum)));
				tr.Cells.Add(Cell(isNDSTax ? rows.Sum(l => l.Nds != null ? (l.RetailSum * (decimal)l.Nds) / (100 + (decimal)l.Nds) : decimal.Zero) : (decimal?)null, 3));
				tr.Cells.Add(Cell(rows.Sum(l => l.RetailSum)));
				tr.Cells.Add(Cell("", 3));
				table.RowGroups[0].Rows.Add(tr);
			}
			// Grand totals cover all lines. The net is derived as gross minus tax rather than
			// summed separately. Without VAT the tax is zero, so net equals gross and the tax cell
			// is left empty.
			var sumCount = shippingDoc.Lines.Sum(l => l.RetailSum);
			var sumTax = shippingDoc.Lines.Sum(l => isNDSTax && l.Nds != null ? (l.RetailSum * (decimal)l.Nds / (100 + (decimal)l.Nds)) : decimal.Zero);

			var ltr = new TableRow() { FontWeight = FontWeights.Bold };
			ltr.Cells.Add(Cell("Всего к оплате", 7));
			ltr.Cells.Add(Cell(sumCount - sumTax));
			ltr.Cells.Add(Cell(isNDSTax ? (decimal?) sumTax : null, 3));
			ltr.Cells.Add(Cell(sumCount));
			table.RowGroups[0].Rows.Add(ltr);
			doc.Blocks.Add(table);

			// The 10% line is always printed. The 18% line appears only when nonzero. The 20% line
			// appears when there is no 18% tax or when 20% tax exists, so at least one of 18% and
			// 20% is shown. For example, lines at 10% and 18% only print the 10% and 18% lines.
			if (isNDSTax) {
				var sum10 = shippingDoc.Lines.Where(l => l.Nds == 10)
						.Sum(l => isNDSTax && l.Nds != null ? (l.RetailSum * (decimal)l.Nds) / (100 + (decimal)l.Nds) : decimal.Zero);
				Block($"Итого НДС 10%: {CurrencyConverter.Convert(sum10)} руб", null).FontWeight = FontWeights.Bold;

				var sum18 = shippingDoc.Lines.Where(l => l.Nds == 18).Sum(l => isNDSTax && l.Nds != null ? (l.RetailSum * (decimal)l.Nds) / (100 + (decimal)l.Nds) : decimal.Zero);
				if (sum18 > decimal.Zero)
					Block($"Итого НДС 18%: {CurrencyConverter.Convert(sum18)} руб", null).FontWeight = FontWeights.Bold;

				var sum20 = shippingDoc.Lines.Where(l => l.Nds == 20).Sum(l => isNDSTax && l.Nds != null ? (l.RetailSum * (decimal)l.Nds) / (100 + (decimal)l.Nds) : decimal.Zero);
				if (sum18 == decimal.Zero || sum20 > decimal.Zero)
					Block($"Итого НДС 20%: {CurrencyConverter.Convert(sum20)} руб", null).FontWeight = FontWeights.Bold;
			} else {
				// Without VAT, the two summary lines are printed with a dash instead of amounts.
				Block("Итого НДС 10%: -", null).FontWeight = FontWeights.Bold;
				Block("Итого НДС 20%: -", null).FontWeight = FontWeights.Bold;
			}

			// Signature area as a chained grid. The manager and chief-accountant blocks are in
			// column 0 and column 2 of row 0, and the entrepreneur block is in row 1. The stamp
			// label spans both rows in column 1, and the registration-details line sits under the
			// accountant column.
			doc.Blocks.Add(
				new BlockUIContainer(
					new Grid()
						.Cell(0, 0, SingBlock("Руководитель организации\r\nили иное уполномоченное лицо"))
						.Cell(1, 0, SingBlock("Индивидуальный предприниматель"))
						.RowSpan(0, 1, 2,
							new Label {
								FontFamily = new FontFamily("Arial"),
								FontSize = 12,
								Content = "М. П.",
								VerticalAlignment = VerticalAlignment.Center,
								HorizontalAlignment = HorizontalAlignment.Center
							})
						.Cell(0, 2, SingBlock("Главный бухгалтер\r\nили иное уполномоченное лицо"))
						.Cell(1, 2,
							new Grid()
								.Cell(0, 0,
									new Label {
										Width = 430,
										BorderBrush = Brushes.Black,
										BorderThickness = new Thickness(0, 0, 0, 1),
										SnapsToDevicePixels = true,
									})
								.Cell(1, 0,
									new Label {
										FontFamily = new FontFamily("Arial"),
										FontSize = 9,
										Content = new TextBlock {
											Text = "(реквизиты свидетельства о государственной регистрации\r\nиндивидуального предпринимателя)",
											TextAlignment = TextAlignment.Center,
											TextWrapping = TextWrapping.Wrap
										},
										HorizontalAlignment = HorizontalAlignment.Center
									}))));
		}

		/// <summary>
		/// A role caption spans both rows on the left. Column 1 holds an 87-wide signature
		/// underline captioned "(подпись)". Column 2 holds a 145-wide name underline that shows fio
		/// (blank when null) and is captioned "(ф.и.о.)".
		/// </summary>
		public static Grid SingBlock(string name, string fio = null)
		{
			var grid = new Grid() {
				RowDefinitions = {
					new RowDefinition()
,					new RowDefinition()
				},
				ColumnDefinitions = {
					new ColumnDefinition() { Width = GridLength.Auto },
					new ColumnDefinition() { Width = GridLength.Auto },
					new ColumnDefinition() { Width = GridLength.Auto }
				}
			};
			grid.RowSpan(0, 0, 2,
				new Label {
					Content =  new TextBlock {
							FontFamily = new FontFamily("Arial"),
							FontSize = 12,
							Text = name,
							TextWrapping = TextWrapping.Wrap,
					}
				});
			grid.Cell(0, 1,
				new Label {
					Width = 87,
					BorderBrush = Brushes.Black,
					BorderThickness = new Thickness(0, 0, 0, 1),
					SnapsToDevicePixels = true,
					Margin = new Thickness(5, 0, 5, 0),
				});
			grid.Cell(1, 1,
				new Label {
					FontFamily = new FontFamily("Arial"),
					FontSize = 9,
					Content = "(подпись)",
					HorizontalAlignment = HorizontalAlignment.Center,
				});
			grid.Cell(0, 2,
				new Label {
					Width = 145,
					BorderBrush = Brushes.Black,
					BorderThickness = new Thickness(0, 0, 0, 1),
					SnapsToDevicePixels = true,
					Margin = new Thickness(5, 0, 5, 0),
					Content = fio,
					FontSize = 9,
				});
			grid.Cell(1, 2,
				new Label {
					FontFamily = new FontFamily("Arial"),
					FontSize = 9,
					Content = "(ф.и.о.)",
					HorizontalAlignment = HorizontalAlignment.Center,
				});
			return grid;
		}

		/// <summary>
		/// Creates the shared header grid on first use and adds it to the document. Each call then
		/// adds one row: an auto-width bold-optional label beside an underlined value in column 0,
		/// and the bracketed field id in column 1.
		/// </summary>
		private void HeaderLine(string label, string value, string id, bool blod = false)
		{
			if (headerBlock == null) {
				headerBlock = new BlockUIContainer();
				headerBlock.Child = new Grid() {
					HorizontalAlignment = HorizontalAlignment.Left,
					Margin = new Thickness(0, 10, 0, 10),
					Width = 1000d,
					ColumnDefinitions = {
						new ColumnDefinition(),
						new ColumnDefinition() { Width = GridLength.Auto },
					},
				};

				doc.Blocks.Add(headerBlock);
			}
			var header = (Grid)headerBlock.Child;
			// The row definition must be added before placing children, because the new row's
			// index is read from the count.
			header.RowDefinitions.Add(new RowDefinition());

			var lineGrid = new Grid() {
				ColumnDefinitions = {
					new ColumnDefinition() { Width = GridLength.Auto },
					new ColumnDefinition()
				}
			};
			var labelControl = new Label {
				FontFamily = new FontFamily("Arial"),
				FontSize = 10,
				Content = label,
			};
			if (blod)
				labelControl.FontWeight = FontWeights.Bold;
			labelControl.SetValue(Grid.ColumnProperty, 0);
			var valueControl = new Label {
				FontFamily = new FontFamily("Arial"),
				FontSize = 10,
				BorderBrush = Brushes.Black,
				BorderThickness = new Thickness(0, 0, 0, 1),
				SnapsToDevicePixels = true,
				Content = value,
			};
			valueControl.SetValue(Grid.ColumnProperty, 1);
			lineGrid.Children.Add(labelControl);
			lineGrid.Children.Add(valueControl);
			lineGrid.SetValue(Grid.ColumnProperty, 0);
			// After adding the definition, count minus one is the new row, so the third call
			// places its controls in row 2.
			lineGrid.SetValue(Grid.RowProperty, header.RowDefinitions.Count - 1);
			header.Children.Add(lineGrid);
			var labelId = new Label { Content = $"({id})",
				FontFamily = new FontFamily("Arial"),
				FontSize = 10,
				};
			labelId.SetValue(Grid.ColumnProperty, 1);
			labelId.SetValue(Grid.RowProperty, header.RowDefinitions.Count - 1);
			header.Children.Add(labelId);
		}
	}
}
