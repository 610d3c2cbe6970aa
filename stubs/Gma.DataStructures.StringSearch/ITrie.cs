// Stand-in for Gma.DataStructures.StringSearch (not served by NuGet): DrateMex.Net only imports the namespace, so it
// holds just the trie contract: values added under a key, retrieved by a query string.
using System.Collections.Generic;

namespace Gma.DataStructures.StringSearch
{
	public interface ITrie<TValue>
	{
		IEnumerable<TValue> Retrieve(string query);

		void Add(string key, TValue value);
	}
}
