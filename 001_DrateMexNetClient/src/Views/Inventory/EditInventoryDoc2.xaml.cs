/*
 * Edits an inventory document's lines in the Lines grid and keeps their fact quantities whole.
 * When the view loads, every text box is made read-only unless the login has write permission for
 * the document. Assigning a document view model scrolls the grid to the current line, adds
 * FactQuantityValidationRule to the rows, and regroups the rows whenever the document type
 * changes, using the group style taken from the XAML at construction. When a cell edit ends, the
 * value goes through DataGridHelper.ValidateEditCommit. A rejected value is reset, and an accepted
 * one is handed to UpdateFactQuantity.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DrateMex.Net.Client.ViewModels.Inventory;
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.ViewModels.Orders;
using Common.Tools;
using ReactiveUI;
using System.Reactive.Linq;

namespace DrateMex.Net.Client.Views.Inventory
{
	public class FactQuantityValidationRule : ValidationRule
	{
		public FactQuantityValidationRule()
		{
			ValidatesOnTargetUpdated = false;
			ValidationStep = ValidationStep.UpdatedValue;
		}

		public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
		{
			// A row-level rule receives the BindingGroup, whose first item is the edited line. Any
			// other value passes without checks.
			var row = (value as BindingGroup)?.Items[0] as Inventory2Line;

			if (row == null)
				return ValidationResult.ValidResult;

			// когда указываются десятичные, отрезаем дробную часть
			if (row.FactQuantity != (decimal)((int)row.FactQuantity))
			{
				row.FactQuantity = (decimal)((int)row.FactQuantity);
			}

			return ValidationResult.ValidResult;
		}
	}

	/// <summary>
	/// Логика взаимодействия для EditInventoryDoc2.xaml
	/// </summary>
	public partial class EditInventoryDoc2 : UserControl
	{
		GroupStyle groupStyle;

		public ViewModels.Inventory.EditInventoryDoc2 Model
		{
			get { return DataContext as ViewModels.Inventory.EditInventoryDoc2; }
		}

		public EditInventoryDoc2()
		{
			InitializeComponent();

			Loaded += (sender, args) => {
				if (!(DataContext is ViewModels.Inventory.EditInventoryDoc2 model))
					return;

				if (!model.Login.HasWritePermission(PermissionItem.InventoryDoc2))
				{
					this.Descendants<TextBox>()
						.Each(x => x.IsReadOnly = true);
				}
			};

			DataContextChanged += DataContextAssign;

			Lines.CellEditEnding += Lines_CellEditEnding;

			Lines.SelectionChanged += (sender, args) =>
			{
				if (!SearchText.IsKeyboardFocusWithin)
				{
					DataGridHelper.Focus(Lines);
				}
			};

			// The group style declared in XAML is set aside and removed, so the grid shows no
			// group headers until a partial document type adds it back.
			groupStyle = Lines.GroupStyle.FirstOrDefault();
			Lines.GroupStyle.Clear();
		}
		
		private void Lines_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			var textbox = (TextBox)e.EditingElement;

			//если пусто присваиваем ноль, чтобы работала проверка
			if (string.IsNullOrEmpty(textbox.Text))
			{
				textbox.Text = "0";
			}

			var row = (Inventory2Line)e.Row.DataContext;
			var model = this.Model;
			DataGridHelper.ValidateEditCommit(e, row, Model.Manager);
			
			// On rejection, a new stock row falls back to 1 and an existing one to its recorded
			// Quantity. The editor text is then rewritten from FactQuantityForEdit.
			if (e.Cancel)
			{
				if (row.StockIsNew)
				{
					row.FactQuantity = 1;
				}
				else
				{
					row.FactQuantity = row.Quantity;
				}

				textbox.Text = row.FactQuantityForEdit;
				return;
			}

			model.UpdateFactQuantity(row);
		}

		private void DataContextAssign(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (!(DataContext is ViewModels.Inventory.EditInventoryDoc2 model))
				return;

			model.CurrentLine.Subscribe(x => {
				if (model.Lines != null && model.Lines.Any() && x != null)
				{
					Lines.ScrollIntoView(x);
				}
			});

			Lines.KeyDown += (o, args) => {
				// Any key press in the grid moves the current column to index 9, so the grid needs
				// at least ten columns.
				Lines.CurrentColumn = Lines.Columns[9];
			};

			Lines.RowValidationRules.Add(new FactQuantityValidationRule());

			//начало обновление подзаголовков
			model.Doc
				.ObservableForProperty(x => x.Value.Type)
				.Subscribe(x => {
					var groupings = Lines.Items.GroupDescriptions;
					groupings.Clear();
					Lines.GroupStyle.Clear();
					// Any type other than the four partial ones leaves the grid ungrouped, because
					// the descriptions and the style were cleared just above.
					switch (x.Value)
					{
						case Inventory2Type.PartialProduct:
							groupings.Add(new PropertyGroupDescription("Product"));
							Lines.GroupStyle.Add(groupStyle);
							break;
						case Inventory2Type.PartialSeria:
							groupings.Add(new PropertyGroupDescription("SerialNumber"));
							Lines.GroupStyle.Add(groupStyle);
							break;
						case Inventory2Type.PartialAlphabet:
							groupings.Add(new PropertyGroupDescription("AlphabetIndex"));
							Lines.GroupStyle.Add(groupStyle);
							break;
						case Inventory2Type.PartialStorageShelf:
							groupings.Add(new PropertyGroupDescription("StorageShelf"));
							Lines.GroupStyle.Add(groupStyle);
							break;
					}
				});
			//конец обновления подзаголовков
		}
	}
}
