using System;
using System.Collections.Generic;

namespace Common.Tools
{
	public static class TreeExtention
	{
		// Every node of the forest, each parent before its children; null child lists are skipped.
		public static List<T> Flat<T>(this IEnumerable<T> roots, Func<T, IEnumerable<T>> children)
		{
			var result = new List<T>();
			var stack = new Stack<IEnumerator<T>>();
			if (roots != null)
				stack.Push(roots.GetEnumerator());
			while (stack.Count > 0) {
				var level = stack.Peek();
				if (!level.MoveNext()) {
					stack.Pop().Dispose();
					continue;
				}
				result.Add(level.Current);
				var childs = children(level.Current);
				if (childs != null)
					stack.Push(childs.GetEnumerator());
			}
			return result;
		}
	}
}
