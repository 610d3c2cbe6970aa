/*
 * Shows the register of vitally important drug prices with their computed wholesale and retail
 * limits, and lets the user filter, rebuild, export and print it. Changes to the EAN, name or MNN
 * filters, or a database reload signal, run LoadItems, and the result replaces Items. Create
 * rebuilds the CustomMaxProduserCosts table from MaxProducerCosts using the markup settings of the
 * current address. Export builds an Excel workbook from all or only the selected rows, and
 * printing opens a preview that is refused above 1000 rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using DrateMex.Net.Client.Config.Caliburn;
using DrateMex.Net.Client.Controls;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.Models.Print;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using Caliburn.Micro;
using Common.Tools;
using Dapper;
using NHibernate;
using NHibernate.Linq;
using NPOI.SS.UserModel;
using DateTime = System.DateTime;

#pragma warning disable 4014

namespace DrateMex.Net.Client.ViewModels
{
	public class CustomMaxProduserCostViewModel : SlimScreenWithAddress, IPrintable, IBarcodeAware
	{
		public CustomMaxProduserCostViewModel()
		{
			DisplayName = "Реестр цен на ЖНВЛП";

			ExportItems.Add(new MenuItem {
				Header = "Экспорт весь список в Exel",
				Command = new Command(ExportAll),
				HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center
			});

			ExportItems.Add(new MenuItem {
				Header = "Экспорт выбранные позиции в Exel",
				Command = new Command(ExportSelectedItems),
				HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center 
			});

			// Filter edits are throttled, so a reload starts only after typing pauses for
			// FilterUpdateTimeout; a reload signal bypasses the throttle, and the subscription
			// ends when the screen's close token is cancelled.
			Observable.Merge(
					EANTerm.Changed().Merge(NameTerm.Changed()).Merge(MNNTerm.Changed())
					.Throttle(Consts.FilterUpdateTimeout, UiScheduler),
					DbReloadToken)
				.SelectMany(_ => RxQuery(IsAsyncOperationInProgress, x => LoadItems(x), ErrorHanding.None))
				.Subscribe(Items, CloseCancellation.Token);

			CanExport.Value = true;

			PrintMenuItems.Add(new MenuItem {
				Header = "Печатать весь список",
				Command = new Command(TruePrint)
			});

			PrintMenuItems.Add(new MenuItem {
				Header = "Печатать выбранные",
				Command = new Command(PrintSelectedItems)
			});
		}

		[Export]
		public NotifyValue<IList<CustomMaxProduserCost>> Items { get; set; }

		public NotifyValue<CustomMaxProduserCost> CurrentItem { get; set; }

		/// <summary>
		/// Exact EAN13 filter; a scanned barcode is written here too, which starts the same reload
		/// as typing.
		/// </summary>
		public NotifyValue<string> EANTerm { get; set; }

		/// <summary>
		/// The visibility flags are only ever set to true by the SearchBy methods below.
		/// </summary>
		public NotifyValue<bool> EANTermVisible { get; set; }
		public NotifyValue<string> NameTerm { get; set; }
		public NotifyValue<bool> NameTermVisible { get; set; }
		public NotifyValue<string> MNNTerm { get; set; }
		public NotifyValue<bool> MNNTermVisible { get; set; }

		public IList<CustomMaxProduserCost> LoadItems(IStatelessSession session)
		{
			// If the EAN term is not numeric, TryParse leaves this at 0, yet the EAN condition is
			// still added, so the query compares EAN13 with 0.
			long EANTermValue = 0;
			List<string> conditions = new List<string>();

			if (!string.IsNullOrEmpty(EANTerm.Value))
			{
				long.TryParse(EANTerm.Value, out EANTermValue);
				conditions.Add(" m.EAN13 = @EAN");
			}

			// Name and MNN match anywhere in the text, because their parameters are wrapped in %
			// on both sides.
			if (!string.IsNullOrEmpty(NameTerm.Value)) conditions.Add(" cn.Name like @Name");
			if (!string.IsNullOrEmpty(MNNTerm.Value)) conditions.Add(" mnn.Name like @MNN");

			string sqlsting = @"select cm.*, m.*, c.*, cn.*, mnn.*
								from CustomMaxProduserCosts cm
									join MaxProducerCosts m on m.Id  = cm.MaxProducerCostId
									join catalogs c on c.id = m.CatalogId
									join CatalogNames cn on cn.Id = c.NameId
									left join Mnns mnn on mnn.id = cn.MnnId";
			// With no terms the query has no where clause and returns every row.
			if (conditions.Any())
				sqlsting += "\n where " + conditions.Implode(" and ");

			var res = new List<CustomMaxProduserCost>();
			// Dapper splits each row at every Id column into five objects, and the lambda links
			// them into one CustomMaxProduserCost graph; the MNN comes from a left join, so it is
			// null for names without one.
			res = session.Connection.Query<CustomMaxProduserCost, MaxProducerCost, Catalog, CatalogName, Mnn, CustomMaxProduserCost>(sqlsting,
				(cm, m, c, cn, mn) =>
				{
					if (m != null) cm.MaxProducerCost = m;
					if (c != null) cm.Catalog = c;
					if (cn != null) c.Name = cn;
					if (mn != null) cn.Mnn = mn;
					return cm;
				}, new { EAN = EANTermValue, Name = $"%{NameTerm.Value}%", MNN = $"%{MNNTerm.Value}%" },
				splitOn: "Id, Id, Id, Id, Id").ToList();

			return res;
		}

		public async Task Create()
		{
			// Raising the level marks the screen busy, and the finally block lowers it even when a
			// statement fails.
			IsAsyncOperationInProgress.Level++;
			try {
				// The delete and the insert run as separate queries; if the insert fails, the
				// table stays empty and Update is skipped.
				await Query(s => s.CreateSQLQuery("delete from CustomMaxProduserCosts").ExecuteUpdate());
				await Query(s => {
					// Example: Cost 100, supplier markup 20, retail markup 30 gives wholesale 120,
					// retail without VAT 100*30/100+120 = 150, and retail with VAT 150*1.1 = 165.
					// The retail markup applies to the producer cost, not to the wholesale price.
					// The markup config is picked by cost in (begin, end] for this address and by
					// type: 3 for products in the address's visible special assortment (matched by
					// product, MNN or category), 1 for vitally important items, otherwise 0. Rows
					// with no matching config get null markups.
					s.CreateSQLQuery(@"insert into CustomMaxProduserCosts  (CatalogId, MaxProducerCostId, WholesaleMarkup, MaxWholesaleCost, RetailMarkup, MaxRetailCostWithoutNDS, MaxRetailCost) 
							select c.Id, m.Id,
								mc.MaxSupplierMarkup as WholesaleMarkup,
								Round((mc.MaxSupplierMarkup * m.Cost) / 100 + m.Cost, 2) as MaxWholesaleCost,
								mc.MaxMarkup as RetailMarkup,
								Round((m.Cost * mc.MaxMarkup) / 100 + Round((mc.MaxSupplierMarkup * m.Cost) / 100 + m.Cost, 2), 2) as MaxRetailCostWithoutNDS, 
								Round(Round((m.Cost * mc.MaxMarkup) / 100 + Round((mc.MaxSupplierMarkup * m.Cost) / 100 + m.Cost, 2), 2) * 1.1, 2) as MaxRetailCost
							from MaxProducerCosts m
								join catalogs c on c.id = m.CatalogId
								left join
									(select ma.ProductId, p.GuidId as ProductGuidId, ma.AddressId, ma.MarkupGroupId
									from MarkupAssortment ma
										inner join Products p on ma.ProductId = p.Id
									where ma.ProductId is not null and ma.Hidden = 0
										and ma.AddressId = :AddressId
									union
									select p.Id as ProductId, p.GuidId as ProductGuidId, ma.AddressId, ma.MarkupGroupId
									from MarkupAssortment ma
										inner join CatalogNames cn on ma.MnnId = cn.MnnId
										inner join Catalogs c on cn.Id = c.NameId
										inner join Products p on c.Id = p.CatalogId
									where ma.MnnId is not null and ma.Hidden = 0
									and ma.AddressId = :AddressId
									union
									select p.Id as ProductId, p.GuidId as ProductGuidId, ma.AddressId, ma.MarkupGroupId
									from MarkupAssortment ma
										inner join Catalogs c on c.CategoryId = ma.CategoryId
										inner join Products p on c.Id = p.CatalogId
									where ma.CategoryId is not null and ma.Hidden = 0
										and ma.AddressId = :AddressId) as SpecialMarkupProduct on SpecialMarkupProduct.ProductId = m.ProductId
								left join MarkupConfigs mc on m.Cost > mc.begin and m.Cost <= mc.end 
										and mc.AddressId = :AddressId
									  and mc.type = case when SpecialMarkupProduct.ProductId is not null then 3 when c.VitallyImportant = 1 then 1 else 0 end
										and(SpecialMarkupProduct.MarkupGroupId is null or SpecialMarkupProduct.MarkupGroupId = mc.MarkupGroupId)")
					.SetParameter("AddressId", Address.Id)
					.ExecuteUpdate();
				});

				Update();
			}
			finally {
				IsAsyncOperationInProgress.Level--;
			}
		}

		public void OpenSettings()
		{
			Shell.ShowSettings("VitallyImportantMarkupsTab");
		}

		public void SearchByBarcode()
		{
			EANTermVisible.Value = true;
		}

		void IBarcodeAware.BarcodeScanned(string barcode)
		{
			// The sequence yields nothing, so processing it only runs the body that sets EANTerm.
			ViewModelHelper.ProcessResult(BarcodeScanned(barcode), null);
		}

		public IEnumerable<IResult> BarcodeScanned(string barcode)
		{
			EANTerm.Value = barcode;

			yield break;
		}

		public void SearchByName()
		{
			NameTermVisible.Value = true;
		}
		
		public void SearchByMNN()
		{
			MNNTermVisible.Value = true;
		}

		public IEnumerable<IResult> PrintDoc()
		{
			// Unlike TruePrint, this skips the 1000-row check.
			return Preview(DisplayName, new CustomMaxProduserCostDocument(Items.Value.ToArray()));
		}

		public override IResult Export()
		{
			// Export yields exactly one result, so this returns the workbook export.
			return ExportAll().FirstOrDefault();
		}

		public IEnumerable<IResult> ExportAll()
		{
			return Export(false);
		}

		public IEnumerable<IResult> ExportSelectedItems()
		{
			return Export(true);
		}

		/// <summary>
		/// This is an iterator, so none of this runs until the result is enumerated.
		/// </summary>
		private IEnumerable<IResult> Export(bool selected)
		{

			var pharmList = new string[] {
				"МНН",
				"Торговое наименование",
				"Лекарственная форма, дозировка, упаковка (полная)",
				"Владелец РУ/производитель/упаковщик/Выпускающий контроль",
				"Количество в потреб. упаковке",
				"Предельная цена руб. без НДС",
				"Цена указана для первич. упаковки",
				"№ РУ",
				"Дата регистрации цены (№ решения)",
				"Штрих-код (EAN13)",
				"АТХ",
				"% Оптовой надбавки",
				"Предельная оптовая цена",
				"% Розн-ой надбавки",
				"Предельная розничная цена без НДС",
				"Макс. розничная цена с учетом НДС",
			};
			// The seventh column is always left empty.
			var data = Items.Value.Where(x => selected ? x.Selected : true).Select((o, i) => new object[] {
				o.MNN,
				o.Catalog.Name,
				o.Form,
				o.Producer,
				o.Quantity,
				o.Cost,
				null,
				o.MaxProducerCost.RegNr,
				o.MaxProducerCost.RegDate,
				o.MaxProducerCost.EAN13,
				o.MaxProducerCost.ATX,
				o.WholesaleMarkup,
				o.MaxWholesaleCost,
				o.RetailMarkup,
				o.MaxRetailCostWithoutNDS,
				o.MaxRetailCost
			});

			// The table starts below the two title rows written at rows 1 and 2.
			var startRow = 5;

			var book = ExcelExporter.ExportTable(pharmList, data, startRow);

			var sheet = book.GetSheetAt(0);

			var firstTableCell = sheet.CreateRow(1).CreateCell(2);
			firstTableCell.SetCellValue(
				"Государственный реестр предельных отпускных цен производителей на лекарственные препараты,");

			var firstTableCell2 = sheet.CreateRow(2).CreateCell(2);
			firstTableCell2.SetCellValue("включенные в перечень жизненно необходимых и важнейших лекарственных препаратов(по состоянию на " + (DateTime.Today.ToShortDateString()) + ") ");

			// Example: 3 items give rect[0] = 10, so the loop styles rows 5 through 8, which is
			// four rows starting at startRow. It relies on ExportTable having created every row
			// and cell in that range.
			var rect = new[] {data.Count() + startRow + 2, pharmList.Length};

			var style = book.CreateCellStyle();
			style.BorderBottom = BorderStyle.Thin;
			style.BorderLeft = BorderStyle.Thin;
			style.BorderRight = BorderStyle.Thin;
			style.BorderTop = BorderStyle.Thin;
			style.WrapText = true;
			style.Alignment = HorizontalAlignment.Center;
			style.VerticalAlignment = VerticalAlignment.Center;

			for (var r = startRow; r < rect[0] - 1; r++) {
				for (var c = 0; c < rect[1]; c++) {
					var row = sheet.GetRow(r);
					var cell = row.GetCell(c);
					cell.CellStyle = style;
				}
			}

			// NPOI widths are in 1/256 of a character, so 9000 is about 35 characters.
			sheet.SetColumnWidth(0, 9000);
			sheet.SetColumnWidth(1, 9000);
			sheet.SetColumnWidth(2, 9000);
			sheet.SetColumnWidth(3, 9000);
			sheet.SetColumnWidth(7, 5000);
			sheet.SetColumnWidth(8, 6000);
			sheet.SetColumnWidth(9, 6000);

			yield return ExcelExporter.Export(book);
		}

		/// <summary>
		/// Returns null instead of a result when the list is too long, so callers must check for
		/// null.
		/// </summary>
		public IEnumerable<IResult> TruePrint()
		{
			if (!CheckCountsForPrint(Items.Value)) {
				return null;
			}
			return Preview("Печатать весь список", new CustomMaxProduserCostDocument(Items.Value.ToArray()));
		}

		/// <summary>
		/// Runs the preview coroutine itself and always returns null.
		/// </summary>
		public override PrintResult Print()
		{
			var res = TruePrint();
			if (res == null) {
				return null;
			}
			Coroutine.BeginExecute(res.GetEnumerator());
			return null;
		}

		public IEnumerable<IResult> PrintSelectedItems()
		{
			var selectedItems = Items.Value.Where(x => x.Selected).ToList();
			if (!CheckCountsForPrint(selectedItems)) {
				return null;
			}
			return Preview("Печатать выбранные", new CustomMaxProduserCostDocument(selectedItems.ToArray()));
		}

		public bool CheckCountsForPrint(IList<CustomMaxProduserCost> items)
		{
			// Exactly 1000 rows are still allowed; only larger lists are refused with a warning.
			if (items.Count > 1000) {
				Manager.Warning("Внимание, вы пытаетесь выгрузить очень большой список на предварительный просмотр, что может привести к зависанию программы. Пожалуйста используйте выгрузку в Excel.");
				return false;
			}
			return true;
		}
	}
}
