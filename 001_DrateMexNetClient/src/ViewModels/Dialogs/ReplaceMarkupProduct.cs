using System.Collections.Generic;
using System.Linq;
using DrateMex.Net.Client.Models;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Replaces one special markup by another on the given product markups: every one whose markup equals
	/// OldMarkup gets NewMarkup. The caller saves them; Replaced lists the changed ones.
	/// </summary>
	public class ReplaceMarkupProduct : SlimScreen, ICancelable
	{
		private readonly IList<MarkupAssortment> items;

		public ReplaceMarkupProduct(IList<MarkupAssortment> items)
		{
			DisplayName = "Замена наценки";
			WasCancelled = true;
			this.items = items;
		}

		public bool WasCancelled { get; private set; }
		public decimal OldMarkup { get; set; }
		public decimal NewMarkup { get; set; }
		public List<MarkupAssortment> Replaced { get; } = new List<MarkupAssortment>();

		public void OK()
		{
			// The markup setter ignores zero, so a zero new markup could not be set.
			if (NewMarkup <= 0) {
				Manager.Warning("Новая наценка должна быть больше нуля");
				return;
			}
			Replaced.Clear();
			foreach (var item in items.Where(x => x.Markup == OldMarkup)) {
				item.Markup = NewMarkup;
				item.IsNew = true;
				Replaced.Add(item);
			}
			if (Replaced.Count == 0) {
				Manager.Warning($"Товаров с наценкой {OldMarkup} не найдено");
				return;
			}
			WasCancelled = false;
			TryClose();
		}
	}
}
