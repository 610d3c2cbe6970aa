using System;
using System.Collections.Generic;
using System.IO;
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
	}
}
