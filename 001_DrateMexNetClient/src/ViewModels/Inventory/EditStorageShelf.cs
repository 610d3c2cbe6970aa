/*
 * Dialog for editing a storage-shelf text; OK accepts only a non-blank value, trims it and clears
 * the cancelled flag.
 */
using DrateMex.Net.Client.Helpers;
using DrateMex.Net.Client.Models.Results;

namespace DrateMex.Net.Client.ViewModels.Inventory
{
	public class EditStorageShelf : SlimScreen, ICancelable
	{
		public EditStorageShelf(string value)
		{
			DisplayName = "Изменение места хранения";
			Value.Value = value;
			// Starts as cancelled, so any close other than a successful OK reports cancellation.
			WasCancelled = true;
		}

		public bool WasCancelled { get; private set; }
		public NotifyValue<string> Value { get; set; }

		public void OK()
		{
			var value = Value.Value?.Trim();

			if (!string.IsNullOrEmpty(value)) {
				Value.Value = value;
				WasCancelled = false;
				TryClose();
			}
		}
	}
}
