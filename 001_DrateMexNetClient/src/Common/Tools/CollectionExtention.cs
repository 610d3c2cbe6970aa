using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Tools
{
	public static class CollectionExtention
	{
		public static string Implode<T>(this IEnumerable<T> items, string separator = ", ")
		{
			return String.Join(separator, items);
		}

		public static string Implode<T>(this IEnumerable<T> items, Func<T, object> selector, string separator = ", ")
		{
			return String.Join(separator, items.Select(selector));
		}

		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
		{
			return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
		}

		// Max of the sequence, or the type's default when it is empty.
		public static T MaxOrDefault<T>(this IEnumerable<T> items)
		{
			return items.DefaultIfEmpty().Max();
		}

		public static void AddEach<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			foreach (var item in items)
				collection.Add(item);
		}

		public static bool IsIn<T>(this T value, IEnumerable<T> items)
		{
			return items.Contains(value);
		}

		public static void RemoveEach<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			// A copy first, so the items may come from the collection itself.
			foreach (var item in items.ToArray())
				collection.Remove(item);
		}
	}
}
