// Stand-in for ReactiveUI.Legacy (removed from ReactiveUI): DrateMex.Net only imports the namespace; its list is the
// ReactiveCollection above under its later name.
using System.Collections.Generic;

namespace ReactiveUI.Legacy
{
	public class ReactiveList<T> : ReactiveCollection<T>
	{
		public ReactiveList()
		{
		}

		public ReactiveList(IEnumerable<T> items) : base(items)
		{
		}
	}
}
