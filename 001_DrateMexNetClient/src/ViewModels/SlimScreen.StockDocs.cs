using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DrateMex.Net.Client.Models.Inventory;
using DrateMex.Net.Client.Models.Results;
using DrateMex.Net.Client.ViewModels.Dialogs;
using DrateMex.Net.Client.ViewModels.Inventory;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.ViewModels
{
	public partial class SlimScreen
	{
		private static Dictionary<string, string> persistedValues;

		// Values kept between starts of the program in values.json of the program folder, by key.
		private string PersistedValuesPath => Path.Combine(Config?.RootDir ?? AppDomain.CurrentDomain.BaseDirectory, "values.json");

		/// <summary>
		/// Restores value from the saved copy under key (if any) and saves every later change of it.
		/// </summary>
		public void Persist<T>(NotifyValue<T> value, string key)
		{
			if (persistedValues == null)
				persistedValues = File.Exists(PersistedValuesPath)
					? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(PersistedValuesPath))
					: null;
			persistedValues = persistedValues ?? new Dictionary<string, string>();
			if (persistedValues.TryGetValue(key, out var text))
				value.Value = JsonConvert.DeserializeObject<T>(text);
			OnCloseDisposable.Add(value.Changed().Subscribe(_ => {
				persistedValues[key] = JsonConvert.SerializeObject(value.Value);
				File.WriteAllText(PersistedValuesPath, JsonConvert.SerializeObject(persistedValues, Formatting.Indented));
			}));
		}

		// Lets through the last item before every pause of dueTime, timed on scheduler.
		protected static IObservable<T> Throttle<T>(IObservable<T> source, TimeSpan dueTime, IScheduler scheduler)
		{
			return source.Throttle(dueTime, scheduler);
		}

		/// <summary>
		/// A reassessment of a lot (the stock list, the shelf life report): the new price is asked, a reassessment
		/// document of the lot's address is created with it and opened.
		/// </summary>
		protected async Task ReassessStock(Stock stock)
		{
			var edit = new EditStock(stock, EditStock.Mode.EditRetailCostAndQuantity, editCopy: true) {
				IsEnabledReassessmentLineQty = false,
			};
			await ExecuteAsync(new DialogResult(edit));
			var dst = edit.Stock.Value;
			if (dst.RetailCost == stock.RetailCost) {
				Manager.Warning("Цена товара не изменилась");
				return;
			}
			var address = Addresses.FirstOrDefault(x => x.Id == stock.Address?.Id) ?? stock.Address;
			var doc = new ReassessmentDoc(address, App, Login);
			await ExecuteAsync(new DialogResult(new CreateReassessmentDoc(doc)));
			await Session(s => doc.AddLine(s, s.Get<Stock>(stock.Id), dst));
			NotifyDbChanged(typeof(ReassessmentDoc));
			NotifyDbChanged(typeof(Stock));
			Shell.Navigate(new EditReassessmentDoc(doc.Id));
		}
	}
}
