/*
 * Saves and restores layout properties of a view's elements as invariant-culture strings in one
 * JSON file that all views share. Each persister records its element, property and key via Track.
 * Restore, called after the Track calls, writes the stored values back. Save runs on every
 * Unloaded, copies the current values into a static dictionary read once per process, and rewrites
 * the whole file, so other views' entries stay.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using DrateMex.Net.Client.ViewModels;
using Newtonsoft.Json;

namespace DrateMex.Net.Client.Helpers
{
	// A view that keeps parts of its layout (pane sizes) between starts of the program.
	public interface IPersistable
	{
		ViewPersister Persister { get; }
	}

	/// <summary>
	/// Keeps the tracked properties of a view's elements in the file views.json of the program folder, under the
	/// key "{view type}.{element name}.{property}", and restores them.
	/// </summary>
	public class ViewPersister
	{
		private static Dictionary<string, string> values;
		private readonly FrameworkElement view;
		private readonly List<Tuple<DependencyObject, DependencyProperty, string>> tracked
			= new List<Tuple<DependencyObject, DependencyProperty, string>>();

		public ViewPersister(FrameworkElement view)
		{
			this.view = view;
			view.Unloaded += (s, a) => Save();
		}

		private static string FilePath => Path.Combine(Env.Current?.Config.RootDir ?? AppDomain.CurrentDomain.BaseDirectory,
			"views.json");

		private static Dictionary<string, string> Values
		{
			get {
				if (values == null)
					values = File.Exists(FilePath)
						? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(FilePath))
						: null;
				// A missing file, or one holding JSON null, leaves an empty dictionary, which the
				// next Save writes out.
				return values ?? (values = new Dictionary<string, string>());
			}
		}

		public void Track(DependencyObject element, DependencyProperty property)
		{
			var name = (element as FrameworkElement)?.Name ?? (element as FrameworkContentElement)?.Name;
			// An element with no Name gives a key with an empty middle part, such as
			// "MainView..Height".
			tracked.Add(Tuple.Create(element, property, $"{view.GetType().Name}.{name}.{property.Name}"));
		}

		public void Restore()
		{
			foreach (var item in tracked) {
				if (!Values.TryGetValue(item.Item3, out var text))
					continue;
				var converter = TypeDescriptor.GetConverter(item.Item2.PropertyType);
				item.Item1.SetValue(item.Item2, converter.ConvertFromInvariantString(text));
			}
		}

		public void Save()
		{
			// With nothing tracked, the file is not touched.
			if (tracked.Count == 0)
				return;
			foreach (var item in tracked) {
				var converter = TypeDescriptor.GetConverter(item.Item2.PropertyType);
				Values[item.Item3] = converter.ConvertToInvariantString(item.Item1.GetValue(item.Item2));
			}
			File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
		}
	}
}
