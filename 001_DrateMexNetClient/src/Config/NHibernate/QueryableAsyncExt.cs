using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NHibernate;

namespace DrateMex.Net.Client.Config.NHibernate
{
	public static class QueryableAsyncExt
	{
		public static Task<List<T>> ToListAsync<T>(this IQueryableAsync<T> query)
		{
			return query.ToList();
		}

		/// <summary>
		/// The session's query of T limited to rows of the addresses this copy serves (Address.Available), read
		/// through the given session; T must map an Address reference.
		/// </summary>
		public static IQueryableAsync<T> AuthQuery<T>(this ISessionAsync sessionAsync, ISession session)
		{
			var x = Expression.Parameter(typeof(T), "x");
			var addressId = Expression.Property(Expression.Property(x, "Address"), "Id");
			var available = session.CreateQuery("select a.Id from Address a where a.Available = true").List();
			var ids = Array.CreateInstance(addressId.Type, available.Count);
			available.CopyTo(ids, 0);
			var contains = Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), new[] { addressId.Type },
				Expression.Constant(ids), addressId);
			return sessionAsync.Query<T>().Where(Expression.Lambda<Func<T, bool>>(contains, x));
		}
	}
}
