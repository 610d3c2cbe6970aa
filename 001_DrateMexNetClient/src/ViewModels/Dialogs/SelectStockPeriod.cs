using System;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	/// <summary>
	/// Asks for a stock period (e.g. an expiry window): each bound is used only when its box is ticked. Starts
	/// cancelled, so closing other than by OK reports a cancel.
	/// </summary>
	public class SelectStockPeriod : SlimScreen, ICancelable
	{
		public SelectStockPeriod(DateTime? start = null, DateTime? end = null)
		{
			DisplayName = "Выбор периода";
			WasCancelled = true;
			IsStart = start != null;
			IsEnd = end != null;
			Start = start ?? DateTime.Today;
			End = end ?? DateTime.Today;
		}

		public bool WasCancelled { get; private set; }
		public bool IsStart { get; set; }
		public bool IsEnd { get; set; }
		public DateTime? Start { get; set; }
		public DateTime? End { get; set; }

		// The chosen bounds; null where the box is not ticked.
		public DateTime? SelectedStart => IsStart ? Start : null;
		public DateTime? SelectedEnd => IsEnd ? End : null;

		public void OK()
		{
			if (SelectedStart > SelectedEnd) {
				Manager.Warning("Начало периода позже его окончания");
				return;
			}
			WasCancelled = false;
			TryClose();
		}
	}
}
