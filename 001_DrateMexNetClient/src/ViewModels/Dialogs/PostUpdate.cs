/*
 * Sums the ids to notify over the import items that map a table to Waybill, and counts visible
 * stock lots with positive quantity whose reject status is Perhaps or Defective. Load turns both
 * counts into message lines and flags that enable the two buttons; each button navigates the shell
 * and closes the dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Commands;
using DrateMex.Net.Client.Models.Inventory;
using NHibernate.Linq;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// The summary after a data update: what came with it (waybills) and what the user should look at (lots on
	/// stock that are rejected or may be), with a button to the screen of each.
	/// </summary>
	public class PostUpdate : SlimScreen
	{
		private readonly ImportCommand.ImportItem[] importedTables;

		public PostUpdate(ImportCommand.ImportItem[] importedTables)
		{
			// A null import result counts as empty, so Load reports no new documents.
			this.importedTables = importedTables ?? new ImportCommand.ImportItem[0];
			DisplayName = "Обновление завершено";
		}

		public string Text { get; private set; }
		public bool IsDocsReceived { get; private set; }
		public bool IsRejectedOnStock { get; private set; }
		public bool CanShowNewDocs => IsDocsReceived;
		public bool CanShowRejectedOnStock => IsRejectedOnStock;

		public override async Task Load()
		{
			// Example: two matching items with 3 and null notify ids sum to 3.
			var docs = importedTables.Where(x => x.MappingTables.Any(t => t.MappedClass == typeof(Waybill)))
				.Sum(x => x.NotifyIds?.Length ?? 0);
			var rejected = await Query(s => s.Query<Stock>().Count(x => !x.Hidden && x.Quantity > 0
				&& (x.RejectStatus == RejectStatus.Perhaps || x.RejectStatus == RejectStatus.Defective)));
			var lines = new List<string> { "Обновление завершено успешно." };
			if (docs > 0)
				lines.Add($"Получено новых документов: {docs}.");
			if (rejected > 0)
				lines.Add($"На складе есть забракованные позиции: {rejected}.");
			Text = string.Join("\r\n", lines);
			IsDocsReceived = docs > 0;
			IsRejectedOnStock = rejected > 0;
			// Text and the flags raise nothing themselves, so these notifications refresh the view
			// and the Can guards.
			NotifyOfPropertyChange(nameof(Text));
			NotifyOfPropertyChange(nameof(CanShowNewDocs));
			NotifyOfPropertyChange(nameof(CanShowRejectedOnStock));
		}

		public void ShowNewDocs()
		{
			Shell.ShowWaybills();
			TryClose();
		}

		public void ShowRejectedOnStock()
		{
			// The stock screen opens already filtered to rejected lots.
			var stocks = new Inventory.Stocks();
			stocks.OnlyRejected.Value = true;
			Shell.Navigate(stocks);
			TryClose();
		}
	}
}
