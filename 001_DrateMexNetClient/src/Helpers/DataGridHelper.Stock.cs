using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.Controls;

namespace DrateMex.Net.Client.Helpers
{
	// Column builders of the stock screens and of the document line searches.
	public static partial class DataGridHelper
	{
		// Every stock column the screens know: property, header, star width, format.
		private static readonly (string Name, string Header, double Width, string Format)[] StockColumns = {
			("AddressName", "Адрес", 15, null),
			("Barcode", "Штрихкод", 12, null),
			("Product", "Наименование", 40, null),
			("Producer", "Производитель", 20, null),
			("ProductGroup", "Группа", 12, null),
			("Priority", "Приоритет", 6, null),
			("Bonus", "Бонус", 6, "0.00"),
			("EmployeeBonus", "Бонус сотрудника", 6, "0.00"),
			("Bonuses", "Бонусы", 8, null),
			("SerialNumber", "Серия", 12, null),
			("DateOfManufacture", "Дата изготовления", 10, "d"),
			("Exp", "Срок годности", 10, "d"),
			("Period", "Период годности", 10, null),
			("DisplayedQuantity", "Кол-во", 8, null),
			// The quantity the cashier takes from a lot (OrderedStock, the lot dialog).
			("Ordered", "Заказ", 7, null),
			("ReservedQuantity", "Резерв", 7, "0.###"),
			("SupplierCost", "Цена поставщика", 9, "0.00"),
			("RetailMarkup", "Наценка, %", 7, "0.00"),
			("RetailCost", "Розничная цена", 9, "0.00"),
			("SupplierFullName", "Поставщик", 15, null),
			("WaybillNumber", "Номер накладной", 10, null),
			("DocumentDate", "Дата накладной", 10, "d"),
			("InventoryDate", "Дата инвентаризации", 10, "d"),
			("ReassesmentDate", "Дата переоценки", 10, "d"),
			("StorageShelf", "Место хранения", 10, null),
			("Gtin", "GTIN", 12, null),
			("RejectStatusName", "Брак", 8, null),
		};

		// Fills the grid with the stock columns T has. visible names the columns to show; with allColumns the others are
		// built too but hidden (the user can show them), else only the named ones are built. useSerialNumber always shows
		// the series.
		public static void BuildStockColumns<T>(this DataGrid grid, HashSet<string> visible, bool allColumns = true, bool readOnly = true,
			bool useSerialNumber = false)
		{
			grid.AutoGenerateColumns = false;
			grid.IsReadOnly = readOnly;
			foreach (var column in StockColumns) {
				if (typeof(T).GetProperty(column.Name) == null)
					continue;
				var isVisible = visible.Contains(column.Name) || useSerialNumber && column.Name == "SerialNumber" || column.Name == "Ordered";
				if (!isVisible && !allColumns)
					continue;
				grid.Columns.Add(new DataGridTextColumnEx {
					Header = column.Header,
					Binding = new Binding(column.Name) { StringFormat = column.Format },
					SortMemberPath = column.Name,
					Width = new DataGridLength(column.Width, DataGridLengthUnitType.Star),
					Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed,
					IsReadOnly = readOnly || column.Name != "Ordered",
				});
			}
		}

		// The totals grids of the stock, stock card, waybill and reassessment screens: one total under each column.
		public static void BuildStockTotalColumns(DataGrid grid, DataGrid total)
		{
			grid.BuildTotalColumns(total);
		}

		public static void BuildStockAddressesTotalColumns(DataGrid grid, DataGrid total)
		{
			grid.BuildTotalColumns(total);
		}

		public static void BuildWaybillTotalColumns(DataGrid grid, DataGrid total)
		{
			grid.BuildTotalColumns(total);
		}

		public static void BuildReassessmentTotalColumns(DataGrid grid, DataGrid total)
		{
			grid.BuildTotalColumns(total);
		}

		// Columns of the "search goods in documents" screens: the document (date, number, address), the caller's own columns
		// (counterparty...), then the product. drugstore adds the producer and the series, searchable marks the product
		// column so the search text is highlighted in it.
		public static void BuildProductSearhColumns(DataGrid grid, DataGridTextColumn[] columns = null, bool drugstore = false,
			bool searchable = false, bool useSerialNumber = false)
		{
			grid.AutoGenerateColumns = false;
			grid.IsReadOnly = true;
			grid.Columns.Add(Column("Дата", "Doc.Date", 10, "d"));
			grid.Columns.Add(Column("Номер", "Doc.NumberDoc", 10));
			grid.Columns.Add(Column("Адрес", "Doc.Address.Name", 15));
			foreach (var column in columns ?? new DataGridTextColumn[0])
				grid.Columns.Add(column);
			grid.Columns.Add(searchable
				? new SearchableDataGridColumn {
					Header = "Наименование",
					Binding = new Binding("Product"),
					SortMemberPath = "Product",
					Width = new DataGridLength(40, DataGridLengthUnitType.Star),
				}
				: Column("Наименование", "Product", 40));
			if (drugstore)
				grid.Columns.Add(Column("Производитель", "Producer", 20));
			if (drugstore || useSerialNumber)
				grid.Columns.Add(Column("Серия", "SerialNumber", 12));
			grid.Columns.Add(Column("Кол-во", "Quantity", 8, "0.###"));
			grid.Columns.Add(Column("Розничная цена", "RetailCost", 9, "0.00"));
		}

		private static DataGridTextColumnEx Column(string header, string path, double width, string format = null)
		{
			return new DataGridTextColumnEx {
				Header = header,
				Binding = new Binding(path) { StringFormat = format },
				SortMemberPath = path,
				Width = new DataGridLength(width, DataGridLengthUnitType.Star),
			};
		}
	}
}
