using System.Collections.Generic;
using Common.Tools;
using NHibernate.Dialect.Schema;

namespace DrateMex.Net.Client.Config.NHibernate
{
	public static class TableMetadataExtention
	{
		// The indexes NHibernate read for the table; it keeps them in a private dictionary.
		public static IEnumerable<IIndexMetadata> GetIndexes(this ITableMetadata table)
		{
			return ((Dictionary<string, IIndexMetadata>)table.GetPrivateField("indexes")).Values;
		}
	}
}
