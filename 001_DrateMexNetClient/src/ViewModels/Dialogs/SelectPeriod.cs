/*
 * Period dialog seeded with optional start and end dates that stay editable; WasCancelled stays
 * true unless OK is called, which clears it and closes.
 */
using System;
using Caliburn.Micro;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Dialogs
{
	internal class SelectPeriod : SlimScreen, ICancelable
	{
		public SelectPeriod(string displayName, DateTime start, DateTime end)
		{
			WasCancelled = true;
			DisplayName = displayName;
			Start = start;
			End = end;
		}

		public bool WasCancelled { get; private set; }

		public bool IsStart { get; set; }

		public bool IsEnd { get; set; }

		public DateTime? Start { get; set; }

		public DateTime? End { get; set; }

		public void OK()
		{
			WasCancelled = false;
			TryClose();
		}
	}
}
