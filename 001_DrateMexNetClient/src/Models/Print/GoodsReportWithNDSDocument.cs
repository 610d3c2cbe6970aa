/*
 * Builds a printable landscape goods report (form ТОРГ-29 layout) from prepared report lines, a
 * date range, waybill settings and addresses. The constructor stores the inputs and works out the
 * proceeds figure from the document-total line. When the base class calls BuildDoc, it stacks the
 * organization header, the title block with dates, the responsible-person block, the main table
 * and the footer into the flow document in that order. The remaining private static helpers build
 * WPF Grid and Label pieces through GridHelper.Cell, whose second and third arguments are row and
 * column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Common.Tools;
using Paragraph = System.Windows.Documents.Paragraph;

namespace DrateMex.Net.Client.Models.Print
{
	public class GoodsReportWithNDSDocument : BaseDocument
	{
		/// <summary>
		/// Supplies the organization line in the header: the Name of each setting, with duplicates
		/// removed and joined with ", ".
		/// </summary>
		private readonly List<WaybillSettings> waybillSetting;
		/// <summary>
		/// Supplies the structural-subdivision line in the header: every address Name joined with
		/// ", ", duplicates kept.
		/// </summary>
		private readonly Address[] _addresses;
		private readonly ViewModels.Inventory.GoodsReporWithNDSLine[] Lines;
		private readonly DateTime Start;
		private readonly DateTime End;
		/// <summary>
		/// One Style instance, built in the constructor, is shared by every bold row of the table.
		/// </summary>
		private readonly Style BoldStyle;
		/// <summary>
		/// Retail sum minus discount of the document-total line, or 0 when no such line exists;
		/// passed to Footer.
		/// </summary>
		private decimal? proceeds;

		public GoodsReportWithNDSDocument(List<WaybillSettings> waybillSetting, ViewModels.Inventory.GoodsReporWithNDSLine[] lines, DateTime start, DateTime end, Address[] addresses)
		{
			proceeds = default;
			// Thickness order is left, top, right, bottom, in WPF device-independent units (1/96
			// inch).
			doc.PagePadding = new Thickness(36, 29, 50, 29);
			Lines = lines;
			Start = start;
			End = end;
			_addresses = addresses;
			this.waybillSetting = waybillSetting;

			// The style sets FontWeight on TableRow, so every cell in a row that uses it inherits
			// bold text.
			var bold = new Style(typeof(TableRow));
			bold.Setters.Add(new Setter(TableRow.FontWeightProperty, FontWeights.Bold));
			BoldStyle = bold;
			// Only the first line whose Description ends with the total-row text is used; any
			// later matches are ignored.
			var lineTotal = Lines.Where(x => x.Description.EndsWith("Итого по документу Кассовый отчет")).FirstOrDefault();
			var sum = (lineTotal?.RetailSum ?? 0m);
			var discont = (lineTotal?.Discont ?? 0m);
			// Missing values count as zero, e.g. RetailSum 1000.00 and Discont 50.00 give 950.00,
			// and with no matching line the result is 0 - 0 = 0.
			proceeds = sum - discont;
		}
		protected override void BuildDoc()
		{
			// Landscape and Block come from BaseDocument; the form caption is centered and set to
			// 8pt after Block returns it.
			Landscape();

			var platformLabel = Block("Унифицированная форма № ТОРГ-29 \n" +
				"Утверждена постановлением Госкомстата \n" +
				"России от 25.12.98 г. № 132", null);
			platformLabel.TextAlignment = TextAlignment.Center;
			platformLabel.FontSize = 8;

			// Thin 5-unit paragraphs separate the header blocks; each WPF Grid is wrapped in a
			// BlockUIContainer because a FlowDocument only accepts Block elements.
			doc.Blocks.Add(new BlockUIContainer(HeaderTable(0)));
			doc.Blocks.Add(new Paragraph { LineHeight = 5 });
			doc.Blocks.Add(new BlockUIContainer(Header(Start, End)));
			doc.Blocks.Add(new Paragraph { LineHeight = 5 });
			doc.Blocks.Add(new BlockUIContainer(Header2()));

			// Thirteen columns, whose order must match positions 0 to 12 of each data row built
			// below; the numbers are widths plus a third value passed on to PrintColumn.
			var Columns = new[] {
			         new PrintColumn("№ п/п", 30, 1),
			         new PrintColumn("Вид движения/Контрагент/Документ", 350, 1),
			         new PrintColumn("Стоимость в ценах поставщика", 60, 1),
			         new PrintColumn("Стоимость в складских ценах", 60, 1),
			         new PrintColumn("без НДС", 50, 1),
			         new PrintColumn("без НДС10", 50, 1),
			         new PrintColumn("НДС10", 50, 1),
			         new PrintColumn("без НДС20", 50, 1),
			         new PrintColumn("НДС20", 50, 1),
			         new PrintColumn("Всего", 50, 1),
			         new PrintColumn("Свободная продажа", 50, 1),
			         new PrintColumn("(%)", 50, 1),
			         new PrintColumn("(руб. коп.)", 50, 1),
				 };

			// Group bounds line up with 0-based positions in Columns: 4 to 9 span the columns from
			// "без НДС" to "Всего", and 11 to 12 span the two discount columns.
			var groups = new[] {
				new ColumnGroup("Стоимость в фактических ценах", 4, 9),
				new ColumnGroup("Скидка/Накидка", 11, 12),
			};
			// Each line becomes a 14-slot row: index, description, eleven money or percent values,
			// and the Bold flag last. Present values are rounded to 2 decimals with Math.Round's
			// default banker's rounding (2.345 becomes 2.34, 2.355 becomes 2.36), and nulls stay
			// null.
			var data = Lines.Select((o, i) => new object[] {
				i,
				o.Description,
				o.SupplierSum.HasValue ? Math.Round(o.SupplierSum.Value, 2) : o.SupplierSum,
				o.StockSum.HasValue ? Math.Round(o.StockSum.Value, 2) : o.StockSum,
				o.RetailSumWithOutNDS.HasValue ? Math.Round(o.RetailSumWithOutNDS.Value, 2) : o.RetailSumWithOutNDS,
				o.RetailSumWithOutNDS10.HasValue ? Math.Round(o.RetailSumWithOutNDS10.Value, 2) : o.RetailSumWithOutNDS10,
				o.RetailSumNDS10.HasValue ? Math.Round(o.RetailSumNDS10.Value, 2) : o.RetailSumNDS10,
				o.RetailSumWithOutNDS20.HasValue ? Math.Round(o.RetailSumWithOutNDS20.Value, 2) : o.RetailSumWithOutNDS20,
				o.RetailSumNDS20.HasValue ? Math.Round(o.RetailSumNDS20.Value, 2) : o.RetailSumNDS20,
				o.RetailSum.HasValue ? Math.Round(o.RetailSum.Value, 2) : o.RetailSum,
				o.FreeSaleSum.HasValue ? Math.Round(o.FreeSaleSum.Value, 2) : o.FreeSaleSum,
				o.DiscontPercent.HasValue ? Math.Round(o.DiscontPercent.Value, 2) : o.DiscontPercent,
				o.Discont.HasValue ? Math.Round(o.Discont.Value, 2) : o.Discont,
				o.Bold
			});

			// Body rows go into the first row group of the table BuildTableHeader returns, after
			// whatever that helper has put there.
			var table = BuildTableHeader(Columns, groups);
			var tableBody = table.RowGroups[0];
			// The printed sequence number counts only non-bold rows: normal, bold, normal lines
			// print 1, an empty cell, 2.
			int rowNumber = 1;
			foreach (var dataRow in data)
			{
				var row = new TableRow();
				// Slot 13 holds the Bold flag; the cast requires it to be a boxed bool.
				if ((bool)dataRow[13])
					row.Style = BoldStyle;
				tableBody.Rows.Add(row);
				// Stops at Length - 1 = 13 so the Bold flag itself is never printed; thirteen
				// cells match the thirteen columns.
				for (int j = 0; j < (dataRow.Length - 1); j++)
				{
					if (j == 0)
					{
						if ((bool)dataRow[13])
							row.Cells.Add(Cell(null));
						else
							row.Cells.Add(Cell(rowNumber++));
					}
					else
						row.Cells.Add(Cell(dataRow[j]));
				}
			}
			doc.Blocks.Add(table);
			doc.Blocks.Add(new Paragraph { LineHeight = 5 });
			// The footer goes last, after a 5-unit spacer below the table.
			doc.Blocks.Add(new BlockUIContainer(Footer(proceeds)));
		}

		/// <summary>
		/// Lays out a star-width left column with the organization and subdivision lines stacked in
		/// rows 0 and 1 of an inner grid, plus an auto-width right column holding the code table.
		/// Each GridHelper.Cell result is passed to the next call, so the nesting follows the
		/// argument order.
		/// </summary>
		private Grid HeaderTable(int code)
		{
			var g = new Grid();
			g.ColumnDefinitions.Add(
				new ColumnDefinition
				{
					Width = new GridLength(1, GridUnitType.Star)
				}
			);
			g.ColumnDefinitions.Add(
				new ColumnDefinition
				{
					Width = GridLength.Auto
				}
			);
			// Both signature blocks use a 700-wide underline; the organization names are
			// deduplicated through Implode, while address names are joined with string.Join.
			GridHelper.Cell(GridHelper.Cell(g, 0, 0, GridHelper.Cell(
				GridHelper.Cell(new Grid(), 0, 0, SingBlock("", "(организация, номер телефона)", waybillSetting.Select(i => i.Name).Distinct().Implode(", "), 700))
				, 1, 0, SingBlock("", "(структурное подразделение)", string.Join(", ", _addresses.Select(s => s.Name)), 700))), 0, 1, RightHeaderTable(code));
			return g;
		}
		/// <summary>
		/// Wraps the title block in a single auto-width column and aligns it right, so the block
		/// keeps its natural width.
		/// </summary>
		private Grid Header(DateTime Start, DateTime End)
		{
			var h = new Grid();
			h.ColumnDefinitions.Add(
				new ColumnDefinition
				{
					Width = GridLength.Auto
				}
			);
			GridHelper.Cell(h, 0, 0, Head(Start, End));
			h.HorizontalAlignment = HorizontalAlignment.Right;
			return h;
		}

		/// <summary>
		/// Builds a two-row grid: row 0 has bordered captions in columns 1 to 4 and an empty label
		/// at column 0, and row 1 has the bold title at column 0 followed by an empty document
		/// number, today's date, Start and End.
		/// </summary>
		private static Grid Head(DateTime Start, DateTime End)
		{
			var c = new Grid();
			var ver2663621 = GridHelper.Cell(c, 1, 0,
						new Label
						{
							FontFamily = new FontFamily("Arial"),
							FontSize = 14,
							FontWeight = FontWeights.Bold,
							SnapsToDevicePixels = true,
							 Content = "ТОВАРНЫЙ ОТЧЕТ",
							 Width = 400,
							 HorizontalAlignment = HorizontalAlignment.Center
						});
			var ver2654056 = GridHelper.Cell(ver2663621, 0, 1,
						new Label
						{
							BorderBrush = Brushes.Black,
							BorderThickness = new Thickness(1, 1, 1, 1),
							SnapsToDevicePixels = true,
							FontSize = 9,
							Content = "Номер документа",
						});
			var ver2591685 = GridHelper.Cell(ver2654056, 0, 2,
						new Label
						{
							BorderBrush = Brushes.Black,
							BorderThickness = new Thickness(1, 1, 1, 1),
							SnapsToDevicePixels = true,
							FontSize = 9,
							Content = "Дата составления",
						});
			var ver2821785 = GridHelper.Cell(ver2591685, 0, 3,
						new Label
						{
							BorderBrush = Brushes.Black,
							BorderThickness = new Thickness(1, 1, 1, 1),
							SnapsToDevicePixels = true,
							FontSize = 9,
							Content = "период с",
						});
			var ver3019457 = GridHelper.Cell(ver2821785, 0, 4,
						new Label
						{
							BorderBrush = Brushes.Black,
							BorderThickness = new Thickness(1, 1, 1, 1),
							SnapsToDevicePixels = true,
							FontSize = 9,
							Content = "период по",
						});
			var ver3484347 = GridHelper.Cell(ver3019457, 1, 1,
						new Label
						{
							BorderBrush = Brushes.Black,
							BorderThickness = new Thickness(1, 1, 1, 1),
							SnapsToDevicePixels = true,
							FontSize = 9,
							Content = ""
						});
			var ver3803342 = GridHelper.Cell(ver3484347, 1, 2,
						new Label
						{
							BorderBrush = Brushes.Black,
							BorderThickness = new Thickness(1, 1, 1, 1),
							SnapsToDevicePixels = true,
							FontSize = 9,
							Content = DateTime.Now.ToString("dd/M/yyyy"),
						});
			var ver4193802 = GridHelper.Cell(ver3803342, 1, 3,
						new Label
						{
							BorderBrush = Brushes.Black,
							BorderThickness = new Thickness(1, 1, 1, 1),
							SnapsToDevicePixels = true,
							FontSize = 9,
							Content = Start.ToString("dd/M/yyyy"),
						});
			var ver4122070 = GridHelper.Cell(ver4193802, 1, 4,
						new Label
						{
							BorderBrush = Brushes.Black,
							BorderThickness = new Thickness(1, 1, 1, 1),
							SnapsToDevicePixels = true,
							FontSize = 9,
							Content = End.ToString("dd/M/yyyy"),
						});
			var ver3814690 = GridHelper.Cell(ver4122070, 0, 0,
						new Label
						{
							SnapsToDevicePixels = true,
						});
			ver3814690.HorizontalAlignment = HorizontalAlignment.Center;
			return ver3814690;
		}

		/// <summary>
		/// Six rows with a caption on the left (column 0) and a 90-wide bordered box on the right
		/// (column 1); only the form-code row gets a value, which is code as text (0 from
		/// HeaderTable).
		/// </summary>
		private static Grid RightHeaderTable(int code)
		{
			var ver593776 = GridHelper.Cell(new Grid(), 0, 0,
						LabelWithoutBorder(""));
			var ver750986 = GridHelper.Cell(ver593776, 0, 1,
						LabelWithBorder("Код"));
			var ver52520 = GridHelper.Cell(ver750986, 1, 0,
						LabelWithoutBorder("Форма по ОКУД"));
			var ver46695 = GridHelper.Cell(ver52520, 1, 1,
						LabelWithBorder(code.ToString()));
			var ver22873 = GridHelper.Cell(ver46695, 2, 0,
						LabelWithoutBorder("по ОКПО"));
			var ver26201 = GridHelper.Cell(ver22873, 2, 1,
						LabelWithBorder(""));
			var ver623821 = GridHelper.Cell(ver26201, 3, 0,
						LabelWithoutBorder(""));
			var ver408501 = GridHelper.Cell(ver623821, 3, 1,
						LabelWithBorder(""));
			var ver552638 = GridHelper.Cell(ver408501, 4, 0,
						LabelWithoutBorder("Вид деятельности по ОКДП"));
			var ver705571 = GridHelper.Cell(ver552638, 4, 1,
						LabelWithBorder(""));
			var ver734481 = GridHelper.Cell(ver705571, 5, 0,
						LabelWithoutBorder("Вид операции"));
			var ver809215 = GridHelper.Cell(ver734481, 5, 1,
						LabelWithBorder(""));
			ver809215.HorizontalAlignment = HorizontalAlignment.Right;
			return ver809215;
		}

		/// <summary>
		/// Same right-aligned, auto-width wrapper as Header, here around the responsible-person
		/// block.
		/// </summary>
		private static Grid Header2()
		{
			var h = new Grid();
			h.ColumnDefinitions.Add(
				new ColumnDefinition
				{
					Width = GridLength.Auto
				}
			);
			GridHelper.Cell(h, 0, 0, Head2());
			h.HorizontalAlignment = HorizontalAlignment.Right;
			return h;
		}
		/// <summary>
		/// Puts the bold caption in row 1, column 0 with a position-and-name underline next to it,
		/// and the bordered "Табельный номер" caption above an empty bordered box in column 2.
		/// </summary>
		private static Grid Head2()
		{
			var d = new Grid();
			var ver1974461 = GridHelper.Cell(d, 1, 0,
						new Label
						{
							FontFamily = new FontFamily("Arial"),
							FontSize = 14,
							FontWeight = FontWeights.Bold,
							SnapsToDevicePixels = true,
							 Content = "Материально ответственное лицо",
							 HorizontalAlignment = HorizontalAlignment.Center
						});
			var ver1953401 = GridHelper.Cell(ver1974461, 1, 1, SingBlock());
			var ver4004241 = GridHelper.Cell(ver1953401, 0, 2,
						new Label
						{
							BorderBrush = Brushes.Black,
							BorderThickness = new Thickness(1, 1, 1, 1),
							SnapsToDevicePixels = true,
							FontSize = 9,
							Content = "Табельный номер",
						});
			var ver4522701 = GridHelper.Cell(ver4004241, 1, 2,
						new Label
						{
							BorderBrush = Brushes.Black,
							BorderThickness = new Thickness(1, 1, 1, 1),
							SnapsToDevicePixels = true,
						});
			var ver5332418 = GridHelper.Cell(ver4522701, 0, 0,
						new Label
						{
							SnapsToDevicePixels = true,
						});
			ver5332418.HorizontalAlignment = HorizontalAlignment.Center;
			return ver5332418;
		}

		/// <summary>
		/// Stacks captions in rows 0, 2 and 3 of column 0, with signature lines beside the last
		/// two; the proceeds value is not placed on any label here.
		/// </summary>
		private static Grid Footer(decimal? proceeds)
		{
			var ver1824571 = GridHelper.Cell(new Grid(), 0, 0,
						new Label
						{
							FontFamily = new FontFamily("Arial"),
							FontSize = 14,
							SnapsToDevicePixels = true,
							 Content = "Приложение _______________________________ документов",
							 HorizontalAlignment = HorizontalAlignment.Center
						});
			var ver1078601 = GridHelper.Cell(ver1824571, 2, 0,
						new Label
						{
							FontFamily = new FontFamily("Arial"),
							FontSize = 14,
							SnapsToDevicePixels = true,
							 Content = "Отчет с документами принял и проверил",
							 HorizontalAlignment = HorizontalAlignment.Center
						});
			var ociaf3322213 = GridHelper.Cell(ver1078601, 2, 1, SingBlock(""));
			var ver3387067 = GridHelper.Cell(ociaf3322213, 3, 0,
						new Label
						{
							FontFamily = new FontFamily("Arial"),
							FontSize = 14,
							SnapsToDevicePixels = true,
							 Content = "Материально ответственное лицо",
							 HorizontalAlignment = HorizontalAlignment.Center
						});
			var ver4179341 = GridHelper.Cell(ver3387067, 3, 1, SingBlock(""));
			ver4179341.HorizontalAlignment = HorizontalAlignment.Center;
			return ver4179341;
		}

		/// <summary>
		/// The text sits in a wrapping TextBlock, and HorizontalContentAlignment pushes it to the
		/// right edge of the label.
		/// </summary>
		private static Label LabelWithoutBorder(string text)
		{
			var l = new Label();
			l.Content = new TextBlock
			{
				FontFamily = new FontFamily("Arial"),
				FontSize = 12,
				Text = text,
				TextWrapping = TextWrapping.Wrap,
			};
			l.HorizontalContentAlignment = HorizontalAlignment.Right;
			return l;
		}

		/// <summary>
		/// The fixed 90-unit TextBlock width keeps every bordered box in the right header table the
		/// same width, with its text right-aligned inside.
		/// </summary>
		private static Label LabelWithBorder(string text)
		{
			var l = new Label();
			l.BorderBrush = Brushes.Black;
			l.BorderThickness = new Thickness(1, 1, 1, 1);
			l.SnapsToDevicePixels = true;
			l.Content = new TextBlock
			{
				FontFamily = new FontFamily("Arial"),
				FontSize = 12,
				Text = text,
				TextWrapping = TextWrapping.Wrap, 
				Width = 90,
				TextAlignment = TextAlignment.Right
			};
			return l;
		}

		/// <summary>
		/// Caption in column 0, then in column 1 an underline label with only a bottom border and a
		/// bold centered value label placed in the same cell, so the value prints on the line; the
		/// signature caption sits beneath in row 1.
		/// </summary>
		private static Grid SingBlock(string text, string signature, string value = "")
		{
			var g = new Grid();
			g.RowDefinitions.Add(new RowDefinition());
			g.RowDefinitions.Add(new RowDefinition());
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			GridHelper.Cell(g, 0, 0, new Label
			{
				Content = new TextBlock
				{
					FontFamily = new FontFamily("Arial"),
					FontSize = 12,
					Text = text,
					TextWrapping = TextWrapping.Wrap
				}
			});

			GridHelper.Cell(g, 0, 1, new Label
			{
				BorderBrush = Brushes.Black,
				BorderThickness = new Thickness(0, 0, 0, 1),
				SnapsToDevicePixels = true
			});

			GridHelper.Cell(g, 0, 1, new Label
			{
				FontFamily = new FontFamily("Arial"),
				FontSize = 12,
				FontWeight = FontWeights.Bold,
				Content = value,
				HorizontalAlignment = HorizontalAlignment.Center
			});

			GridHelper.Cell(g, 1, 1, new Label
			{
				FontFamily = new FontFamily("Arial"),
				FontSize = 9,
				Content = signature,
				HorizontalAlignment = HorizontalAlignment.Center
			});
			return g;
		}

		/// <summary>
		/// Same layout as the three-argument overload, except the underline has a fixed Width of
		/// size, which sets the line length no matter how short the value is.
		/// </summary>
		private static Grid SingBlock(string text, string signature, string value, int size)
		{
			var g = new Grid();
			g.RowDefinitions.Add(new RowDefinition());
			g.RowDefinitions.Add(new RowDefinition());
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			GridHelper.Cell(g, 0, 0, new Label
			{
				Content = new TextBlock
				{
					FontFamily = new FontFamily("Arial"),
					FontSize = 12,
					Text = text,
					TextWrapping = TextWrapping.Wrap
				}
			});

			GridHelper.Cell(g, 0, 1, new Label
			{
				BorderBrush = Brushes.Black,
				BorderThickness = new Thickness(0, 0, 0, 1),
				SnapsToDevicePixels = true,
				Width = size
			});

			GridHelper.Cell(g, 0, 1, new Label
			{
				FontFamily = new FontFamily("Arial"),
				FontSize = 12,
				FontWeight = FontWeights.Bold,
				HorizontalAlignment = HorizontalAlignment.Center,
				Content = value
			});

			GridHelper.Cell(g, 1, 1, new Label
			{
				FontFamily = new FontFamily("Arial"),
				FontSize = 9,
				Content = signature,
				HorizontalAlignment = HorizontalAlignment.Center
			});
			return g;
		}
		/// <summary>
		/// Leading caption in column 0, then three underlines of width 200, 100 and 250 with
		/// captions below for position, signature and signature transcript; the 5-unit side margins
		/// keep the lines apart.
		/// </summary>
		private static Grid SingBlock(string name)
		{
			var g = new Grid();
			g.RowDefinitions.Add(new RowDefinition());
			g.RowDefinitions.Add(new RowDefinition());
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			GridHelper.Cell(g, 0, 0, new Label
			{
				Content = new TextBlock
				{
					FontFamily = new FontFamily("Arial"),
					FontSize = 12,
					Text = name,
					TextWrapping = TextWrapping.Wrap
				}
			});

			GridHelper.Cell(g, 0, 1, new Label
			{
				Width = 200,
				BorderBrush = Brushes.Black,
				BorderThickness = new Thickness(0, 0, 0, 1),
				SnapsToDevicePixels = true,
				Margin = new Thickness(5, 0, 5, 0)
			});
			GridHelper.Cell(g, 1, 1, new Label
			{
				FontFamily = new FontFamily("Arial"),
				FontSize = 9,
				Content = "(должность)",
				HorizontalAlignment = HorizontalAlignment.Center
			});

			GridHelper.Cell(g, 0, 2, new Label
			{
				Width = 100,
				BorderBrush = Brushes.Black,
				BorderThickness = new Thickness(0, 0, 0, 1),
				SnapsToDevicePixels = true,
				Margin = new Thickness(5, 0, 5, 0)
			});

			GridHelper.Cell(g, 1, 2, new Label
			{
				FontFamily = new FontFamily("Arial"),
				FontSize = 9,
				Content = "(подпись)",
				HorizontalAlignment = HorizontalAlignment.Center
			});

			GridHelper.Cell(g, 0, 3, new Label
			{
				Width = 250,
				BorderBrush = Brushes.Black,
				BorderThickness = new Thickness(0, 0, 0, 1),
				SnapsToDevicePixels = true,
				Margin = new Thickness(5, 0, 5, 0)
			});

			GridHelper.Cell(g, 1, 3, new Label
			{
				FontFamily = new FontFamily("Arial"),
				FontSize = 9,
				Content = "(расшифровка подписи)",
				HorizontalAlignment = HorizontalAlignment.Center
			});
			return g;
		}
		/// <summary>
		/// One 300-wide underline in row 0 with its position-and-name caption below in row 1; the
		/// two extra column definitions stay empty.
		/// </summary>
		private static Grid SingBlock()
		{
			var g = new Grid();
			g.RowDefinitions.Add(new RowDefinition());
			g.RowDefinitions.Add(new RowDefinition());
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			GridHelper.Cell(g, 0, 0, new Label
			{
				Width = 300,
				BorderBrush = Brushes.Black,
				BorderThickness = new Thickness(0, 0, 0, 1),
				SnapsToDevicePixels = true,
				Margin = new Thickness(5, 0, 5, 0)
			});
			GridHelper.Cell(g, 1, 0, new Label
			{
				FontFamily = new FontFamily("Arial"),
				FontSize = 9,
				Content = "(должность, Ф.И.О.)",
				HorizontalAlignment = HorizontalAlignment.Center
			});
			return g;
		}
	}
}
