using System.Collections.Generic;

namespace DrateMex.Net.Client.Helpers
{
	public static class CollectionHelper
	{
		// Replaces the content; a null source leaves the collection empty.
		public static void Reset<T>(this ICollection<T> collection, IEnumerable<T> items)
		{
			collection.Clear();
			if (items == null)
				return;
			foreach (var item in items)
				collection.Add(item);
		}

		public static void AddNotNull<T>(this ICollection<T> collection, T item)
		{
			if (item != null)
				collection.Add(item);
		}
	}
}
