using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DrateMex.Net.Client.Helpers;

namespace DrateMex.Net.Client.ViewModels.Parts
{
	/// <summary>
	/// A search box under a list (QuickSearchView): each change of the text looks up the first matching item and
	/// selects it. Text typed under the English layout is tried again as the Russian letters of the same keys.
	/// </summary>
	public class QuickSearch<T>
	{
		// The Latin keys of the ЙЦУКЕН layout and the Russian letters they type.
		public static readonly Dictionary<char, char> CharMap = BuildCharMap();

		public QuickSearch(IScheduler scheduler, Func<string, T> search, Action<T> select)
		{
			SearchText.Where(x => !string.IsNullOrEmpty(x?.Trim()))
				.Select(x => x.Trim())
				.Select(x => {
					var item = search(x);
					return item == null ? search(Translate(x)) : item;
				})
				.Where(x => x != null)
				.ObserveOn(scheduler)
				.Subscribe(select);
		}

		public NotifyValue<string> SearchText { get; } = new NotifyValue<string>();

		public static string Translate(string text)
		{
			return new string(text.Select(c => CharMap.TryGetValue(c, out var r) ? r : c).ToArray());
		}

		private static Dictionary<char, char> BuildCharMap()
		{
			var en = "qwertyuiop[]asdfghjkl;'zxcvbnm,.";
			var ru = "йцукенгшщзхъфывапролджэячсмитьбю";
			var map = new Dictionary<char, char>();
			for (var i = 0; i < en.Length; i++) {
				map[en[i]] = ru[i];
				if (char.IsLetter(en[i]))
					map[char.ToUpper(en[i])] = char.ToUpper(ru[i]);
			}
			return map;
		}
	}

	public static class DictionaryHelper
	{
		// The value of the key, else the given default (the command palette maps typed characters through CharMap).
		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key,
			TValue defaultValue)
		{
			return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
		}
	}
}
