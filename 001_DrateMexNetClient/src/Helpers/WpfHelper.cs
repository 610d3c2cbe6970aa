using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DrateMex.Net.Client.Helpers
{
	public static class WpfHelper
	{
		// All elements of type T below the element. Walks the logical tree (complete before the view is shown)
		// and the visual tree (template parts), each element once.
		public static IEnumerable<T> Descendants<T>(this DependencyObject element) where T : DependencyObject
		{
			return Descendants(element, new HashSet<DependencyObject> { element }).OfType<T>();
		}

		private static IEnumerable<DependencyObject> Descendants(DependencyObject element, HashSet<DependencyObject> seen)
		{
			var children = LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>().ToList();
			if (element is Visual || element is System.Windows.Media.Media3D.Visual3D) {
				for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
					children.Add(VisualTreeHelper.GetChild(element, i));
			}
			foreach (var child in children) {
				if (!seen.Add(child))
					continue;
				yield return child;
				foreach (var descendant in Descendants(child, seen))
					yield return descendant;
			}
		}
	}
}
