using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.ViewModels.Inventory;
using NPOI.HSSF.UserModel;

namespace DrateMex.Net.Client.Models.Commands
{
	/// <summary>
	/// What the product movement export covers; the name lists are set only when the choice is
	/// partial and go to the report header.
	/// </summary>
	public class GoodsReport3Settings
	{
		public DateTime Begin { get; set; }
		public DateTime End { get; set; }
		public GoodsReportDetailsType DetailsType { get; set; }
		public Guid[] CatalogIds { get; set; }
		public string CatalogNames { get; set; }
		public uint[] AddressIds { get; set; }
		public string AddressNames { get; set; }
		public string SupplierNamesForHeader { get; set; }
		public string ProducerNames { get; set; }
	}

	/// <summary>
	/// Writes the product movement report to an .xls file (Result): one row per product (opening
	/// and closing balance, receipts, issues, issue sums), followed, as DetailsType asks, by one
	/// row per movement document or per stock (party). Revaluation rows move no quantity and are
	/// left out of the sums.
	/// </summary>
	public class GoodsReport3Command : BaseCommand
	{
		private readonly GoodsReport3Settings settings;
		private readonly List<ProductMovementRow> rows;

		public GoodsReport3Command(GoodsReport3Settings settings, List<ProductMovementRow> rows)
		{
			this.settings = settings;
			this.rows = rows;
		}

		public string Result { get; private set; }

		protected override void Run()
		{
			var book = new HSSFWorkbook();
			var sheet = book.CreateSheet("Движение товара");
			var row = 0;
			ExcelExporter.WriteRow(sheet, new object[] { $"Движение товара с {settings.Begin:dd.MM.yyyy} по {settings.End:dd.MM.yyyy}" }, row++);
			foreach (var header in new[] {
				("Адреса: ", settings.AddressNames),
				("Товары: ", settings.CatalogNames),
				("Поставщики: ", settings.SupplierNamesForHeader),
				("Производители: ", settings.ProducerNames)
			}) {
				if (!string.IsNullOrEmpty(header.Item2))
					ExcelExporter.WriteRow(sheet, new object[] { header.Item1 + header.Item2 }, row++);
			}
			row++;
			ExcelExporter.WriteRow(sheet, new object[] {
				"Наименование", "Начальный остаток", "Приход", "Расход", "Конечный остаток", "Коэффициент",
				"Сумма расхода в розничных ценах", "Сумма расхода в ценах поставщика без НДС"
			}, row++, ExcelExporter.CreateHeaderStyle(book));
			var bold = book.CreateCellStyle();
			var font = book.CreateFont();
			font.Boldweight = (short)NPOI.SS.UserModel.FontBoldWeight.Bold;
			bold.SetFont(font);
			foreach (var line in Build())
				ExcelExporter.WriteRow(sheet, new object[] {
					line.Value, line.DisplayedStartQuatity, line.DisplayedInQuantity, line.DisplayedOutQuantity,
					line.DisplayedEndQuantity, line.Coeff, line.OutRetailSum, line.OutSupplierSumWithoutNds
				}, row++, line.Selected ? bold : null);
			sheet.SetColumnWidth(0, 60 * 256);

			Directory.CreateDirectory(Config.TmpDir);
			Result = Path.Combine(Config.TmpDir, $"Движение товара-{DateTime.Now:yyyyMMdd-HHmmss-fff}.xls");
			using (var file = File.Create(Result))
				book.Write(file);
		}

		// The rows of the report; the product rows are marked Selected to print in bold.
		public List<GoodsReport3AgregateRow> Build()
		{
			var items = rows.Where(x => settings.CatalogIds == null || settings.CatalogIds.Contains(x.CatalogGuidId))
				.Where(x => settings.AddressIds == null || settings.AddressIds.Contains(x.AddressId));
			var result = new List<GoodsReport3AgregateRow>();
			foreach (var product in items.GroupBy(x => new { x.CatalogGuidId, x.Multiplicy }).OrderBy(x => x.First().Catalog)) {
				var total = Aggregate(product.First().Catalog, product, true);
				total.Selected = true;
				result.Add(total);
				if (settings.DetailsType == GoodsReportDetailsType.DocDetails)
					result.AddRange(product.Where(x => !x.IsHidden && x.ActionDate != null)
						.GroupBy(x => x.Doc)
						.OrderBy(x => x.Min(y => y.ActionDate))
						.Select(x => Aggregate(x.Key, x, false)));
				else if (settings.DetailsType == GoodsReportDetailsType.StockDetails)
					result.AddRange(product.GroupBy(x => x.StockId)
						.Select(x => Aggregate(x.First().Party + ", " + x.First().PartyDoc, x, true)));
			}
			return result;
		}

		// Balances are taken once per stock from its first row; a document row has none.
		private static GoodsReport3AgregateRow Aggregate(string value, IEnumerable<ProductMovementRow> group, bool withBalance)
		{
			var shown = group.Where(x => !x.IsHidden).ToList();
			var line = new GoodsReport3AgregateRow {
				Value = value,
				InQuantity = shown.Sum(x => x.InQuantity),
				OutQuantity = shown.Sum(x => x.OutQuantity),
				InMultiplicy = shown.Max(x => x.InMultiplicy),
				OutMultiplicy = shown.Max(x => x.OutMultiplicy),
				OutRetailSum = shown.Sum(x => x.OutRetailSum),
				OutSupplierSumWithoutNds = shown.Sum(x => x.OutSupplierSumWithoutNds),
			};
			if (withBalance) {
				line.EndQuantity = group.GroupBy(x => x.StockId).Sum(x => x.First().EndQuantity);
				line.StartQuatity = line.EndQuantity - line.InQuantity + line.OutQuantity;
				// The share of the goods at hand (opening balance and receipts) that went out.
				var available = line.StartQuatity + line.InQuantity;
				line.Coeff = available > 0 ? Math.Round(line.OutQuantity / available.Value, 2) : (decimal?)null;
			}
			return line;
		}
	}
}
